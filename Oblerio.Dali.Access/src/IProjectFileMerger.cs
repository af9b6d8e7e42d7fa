using System.IO;

namespace Oblerio.Dali.Access
{
	/// <summary>
	/// Produces the new project file from a project file and a difference file.
	/// </summary>
	public interface IProjectFileMerger
	{
		/// <summary>
		/// Update <paramref name="projectFile"/> with differences in <paramref name="diffFile"/>
		/// </summary>
		/// <param name="projectFile"></param>
		/// <param name="diffFile"></param>
		/// <param name="newProjectFile"></param>
		void UpdateProjectData(Stream projectFile, Stream diffFile, Stream newProjectFile);
	}
}
