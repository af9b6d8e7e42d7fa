using System.IO;

namespace Oblerio.Dali.Access
{
	/// <summary>
	/// Interface description for a project file differentiator
	/// </summary>
	public interface IProjectFileDiffer
	{
		/// <summary>
		/// Create difference between <paramref name="oldFile"/> and <paramref name="newFile"/> and write
		/// into <paramref name="diffOutput"/>
		/// </summary>
		/// <param name="oldFile"></param>
		/// <param name="newFile"></param>
		/// <param name="diffOutput"></param>
		void GetDifferences(Stream oldFile, Stream newFile, Stream diffOutput);
	}
}
