using System.IO;
using System.Net;
using System.Threading;

namespace Oblerio.Dali.Access
{
	/// <summary>
	/// Interface description of a full project file parameter writer
	/// </summary>
	public interface IParameterWriter
	{
		/// <summary>
		/// Write differences of parameters between <paramref name="projectFile"/> and
		/// <paramref name="differencesFile"/> to controller and set the configuration bit.
		/// <para />
		/// <paramref name="controllerAddress"/> specifies the controller's address to configure. If this
		/// address does not exist no parameters are written. <paramref name="controllerAddress"/> can be
		/// <b>null</b> if the <see cref="IParameterWriter"/> has IP-address information internally.
		/// <para />
		/// <paramref name="projectFile"/> specifies the project file in readable format. <b>CAUTION:</b> the
		/// project file must be rewindable!
		/// <paramref name="progress"/> should be set to an progress reporter function which is called during 
		/// the write operation to inform the caller about progress. Can be <b>null</b> if no progress is 
		/// required.
		/// <paramref name="cancellationToken"/> holds information about a cancellation request from
		/// outside. Must not be <b>null</b>, default cancellation token can be used in case there's no need
		/// to cancel.
		/// <para />
		/// <paramref name="differencesFile"/> specifies the difference file which specifies what parameters
		/// to configure to bring the controller's configuration to the desired state as specified in
		/// <paramref name="projectFile"/>.
		/// </summary>
		/// <param name="controllerAddress"></param>
		/// <param name="projectFile"></param>
		/// <param name="progress"></param>
		/// <param name="cancellationToken"></param>
		/// <param name="differencesFile"></param>
		void WriteParameter(
			IPAddress controllerAddress, 
			Stream projectFile,
			IProgressReporter progress,
			CancellationToken cancellationToken,
			Stream differencesFile);

		/// <summary>
		/// Return the project file used during writing after writing was completed.
		/// <para />
		/// <c>WriteParameter</c> copies the project file to controller after writing is completed. Even if user
		/// cancelled write operation, failed or did complete successfully: after writing was completed (or tried)
		/// project file and actual controller configuration are equal.
		/// </summary>
		/// <returns>After writing was completed stream with project file, can be <c>null</c> if writing failed.</returns>
		Stream GetMergedProjectStream();
	}
}
