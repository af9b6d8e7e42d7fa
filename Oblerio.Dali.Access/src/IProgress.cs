namespace Oblerio.Dali.Access
{
	/// <summary>
	/// A callback method to invoke whenever there is an update on async operation progress
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public interface IProgress<in T>
	{
		/// <summary>
		/// Reports a progress update
		/// </summary>
		/// <param name="value"></param>
		void Report(T value);
	}
}
