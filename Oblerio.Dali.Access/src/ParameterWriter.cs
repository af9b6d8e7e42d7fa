using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Oblerio.DaliConfigurator.Communication;
using Oblerio.DaliConfigurator.Communication.Mailbox;
using Oblerio.DaliConfigurator.Communication.Settings;
using System.IO;
using Oblerio.Dali.WDC.Data;
using Oblerio.Dali.WDC.Devices;
using Oblerio.Dali.WDC.Devices.DeviceParameter;
using Oblerio.Dali.WDC;
using Oblerio.Dali.WDC.Utils;
using System.Threading;
using Oblerio.Dali.DaliDifferencesFile;
using DC = Oblerio.DaliConfigurator.Communication.Enumerations;
using DP = Oblerio.Dali.WDC.Devices.DeviceParameter;
using Properties = Oblerio.Dali.WDC.Properties;

namespace Oblerio.Dali.Access
{
	/// <summary>
	/// Handles the core operations for reading, parsing, synchronizing parameter data from and to DALI modules over connection to OBLERIO Fieldbus Controllers and DALI-Devices
	/// </summary>
	public class ParameterWriter : IParameterWriter
	{
		#region Fields

		// Fields
		private ICommunicationService _communicationService;
		private readonly ICommunicationService _injectedCommunicationService;
		/// <summary>
		/// module type id of the DALI sub bus modules (647)
		/// </summary>
		private const UInt32 DaliSubBusId = 647;
		private bool _mbxErrorOccurs;
		private bool _mbxReady;
		private Solution _mergedSolution;

		#endregion Fields

		#region Constructor

		/// <summary>
		/// Initializes set Dali Subbus file to update.
		/// </summary>
		public ParameterWriter() : this(null) { }

		/// <summary>
		/// Initializes set Dali Subbus file to update.
		/// </summary>
		/// <param name="communicationService"></param>
		public ParameterWriter(ICommunicationService communicationService)
		{
			_communicationService = _injectedCommunicationService = communicationService;
		}

		#endregion Constructor

		#region Public Functions

		/// <summary>
		/// Connection to the controllers/modules and write differences to ensure synchronized parameters
		/// </summary>
		/// <param name="controllerAddress">Address of the OBLERIO Fieldbus controller</param>
		/// <param name="projectFile">The project data of the DALI-Lighting-Solution</param>
		/// <param name="progress">service to write progress-messages to</param>
		/// <param name="cancellationToken">cancellationtoken for abort an operation</param>
		/// <param name="differencesFile">the differencesfile that should be apllied</param>
		public void WriteParameter(IPAddress controllerAddress, Stream projectFile, IProgressReporter progress, CancellationToken cancellationToken, Stream differencesFile)
		{
			WdcAccessProgress wdcProgress = null;
			try
			{
				// start differences
				ProjectFileMerger pfm = new ProjectFileMerger(progress);
				Solution solution;
				int onlyDeleteDevices = 0;
				if (differencesFile != null)
				{
					// only for project parameters we need a merge
					using (MemoryStream mergeStream = new MemoryStream())
					{
						pfm.UpdateProjectData(projectFile, differencesFile, mergeStream);

						// The merge leaves the stream positioned at its end, and LoadSolution must
						// read it from the start.
						mergeStream.Seek(0, SeekOrigin.Begin);

						solution = new ProjectDataFileHandler().LoadSolution(mergeStream, null, null, false);

						if (solution == null)
						{
							throw new WdcAccessLoadProjectException("Invalid or corrupted project file.");
						}
					}

					// UpdateProjectData has already read the differences stream, so it is rewound
					// before being loaded again into pfm.DifferencesFile.
					differencesFile.Seek(0, SeekOrigin.Begin);
					pfm.DifferencesFile.Load(differencesFile);

					// Modules marked OnlyDeleteDevices have entries in the differences file but no
					// module in the merged project. They are counted so the module-count check
					// below can allow for them.
					onlyDeleteDevices =
						(from m in pfm.DifferencesFile.Modules select m.Change).Where(
							c => c == ChangeType.OnlyDeleteDevices).Count();
				}
				else
				{
					solution = new ProjectDataFileHandler().LoadSolution(projectFile, null, null, false);
					if (solution == null)
					{
						throw new WdcAccessLoadProjectException("Invalid or corrupted project file.");
					}
				}

				_mergedSolution = solution;

				// The differences file must describe every project module plus the delete-only
				// ones. For example, 3 project modules and 1 delete-only entry need exactly 4
				// entries, and any other count stops the run before anything is written.
				if (differencesFile != null && pfm.DifferencesFile.Modules != null &&
					pfm.DifferencesFile.Modules.Count != (solution.Modules.Count + onlyDeleteDevices))
				{
					throw new WdcAccessException(string.Format("Different number of modules found. Project contains {0} but found {1} in differences file.", solution.Modules.Count, pfm.DifferencesFile.Modules.Count));
				}

				// The total depends on whether a differences file was applied. Without one,
				// pfm.DifferencesFile.Modules is null and the whole project is counted.
				wdcProgress = new WdcAccessProgress(progress, CalculateTotalParameter(solution, pfm.DifferencesFile.Modules))
				{
					ActualProgress = 0,
					IsEmulationMode = controllerAddress.ToString() == "0.0.0.0"
				};

				UpdateProgress(wdcProgress, ProgressReportGranularity.Module, 0, Properties.Resources.Progress_GetModuleInformation);

				// get modules
				var settings = GetBasicConnectionSettings();
				settings.Address = controllerAddress.ToString();
				settings.ModulePosition = 0;
				// An injected service is kept. Otherwise one is built from these settings for each
				// run, so each call talks to its own controller address.
				_communicationService = _injectedCommunicationService ?? new CommunicationService(settings);
				_mbxErrorOccurs = false;
				List<ModuleInformation> modulesInformation = null;
				if (!wdcProgress.IsEmulationMode)
				{
					modulesInformation = Get647ModulesInformation(_communicationService);
					if (modulesInformation.Count == 0)
					{
						throw new WdcAccessCommunicationException(
							string.Format(
								"No 0753-0647 modules on controller with IP address {0} found.",
								controllerAddress));
					}

					if (modulesInformation.Count < solution.Modules.Count)
					{
						throw new WdcAccessCommunicationException(
							string.Format(
								"Insufficient number of 0753-0647 modules found. Expected at least {0} but found {1}.",
								solution.Modules.Count, modulesInformation.Count));
					}
				}

				UpdateProgress(wdcProgress, ProgressReportGranularity.Module, 0, Properties.Resources.Progress_StartSynchronization);
				foreach (Module647 module in solution.Modules)
				{
					if (!wdcProgress.IsEmulationMode)
					{
						if (_communicationService == null)
						{
							throw new WdcAccessCommunicationException("No communication possible.");
						}

						// The handlers are attached for each module and detached after it is
						// synced, or in the finally block on an exception.
						_communicationService.OnMailBoxSynchronize += new System.EventHandler<MbxSync>(_communicationService_OnMailBoxSynchronize);
						_communicationService.OnMailBoxError += new System.EventHandler(_communicationService_OnMailBoxError);

						// PositionRelative is 1-based, so module 1 maps to modulesInformation[0].
						// The earlier count check only makes sure there are enough modules. A
						// PositionRelative larger than the number found still throws an index
						// exception, which is wrapped as an unexpected error.
						_communicationService.ResetConnectionSettings(
							modulesInformation[module.PositionRelative - 1]
								.AbsoluteModulePosition,
							modulesInformation[module.PositionRelative - 1].ProcessDataInputByteOffset,
							modulesInformation[module.PositionRelative - 1].ProcessDataOutputByteOffset);
						if (!_communicationService.IsOpen)
						{
							OpenCommunicationToModule(_communicationService);
						}

						// start mailbox
						_mbxReady = false;
						bool started = _communicationService.StartMailBox();
						if (!started)
						{
							throw new WdcAccessCommunicationException(
								string.Format("Could not established communication to module {0}. Mailbox not started.",
								module.PositionRelative));
						}

						// wait until mailbox ready
						bool timeout;
						int ticks = Environment.TickCount;
						do
						{
							// Environment.TickCount is a signed millisecond count that can wrap,
							// and the subtraction still gives the elapsed time across the wrap.
							// The loop waits up to about 5000 ms for the mailbox handler to set
							// _mbxReady and polls every millisecond.
							timeout = ((Environment.TickCount - ticks) > 5000);
							Thread.Sleep(1);
						} while (!_mbxReady && !timeout);

						if (timeout)
						{
							throw new WdcAccessCommunicationException(
								string.Format(
									"Could not established communication to module {0}. Mailbox not ready.",
									module.PositionRelative));
						}
					}

					UpdateProgress(wdcProgress, ProgressReportGranularity.Module, 0, string.Format(Properties.Resources.Progress_StartSyncModule, module.PositionRelative));
					SyncConfigToDali(module.Project, wdcProgress, cancellationToken, pfm.DifferencesFile.Modules?.FirstOrDefault(m => m.LogicalIndex == module.PositionRelative));
					UpdateProgress(wdcProgress, ProgressReportGranularity.Module, 0, string.Format(Properties.Resources.Progress_ModuleDone, module.PositionRelative));

					CheckAbortConditions(cancellationToken);

					// restore mailbox handlers
					_communicationService.OnMailBoxSynchronize -= _communicationService_OnMailBoxSynchronize;
					_communicationService.OnMailBoxError -= _communicationService_OnMailBoxError;
					_communicationService?.CloseConnection();
				}

				// Progress is forced to exactly the maximum so the final report always shows
				// completion, even when the estimate was off.
				if (wdcProgress.ActualProgress != wdcProgress.MaxProgress)
				{
					// The progress computation is a little imprecise because a lot of writing operation are just writing the parameter without checking if the parameter is already set to the given value. The result of that imprecision is not visible in the user interface or logfile and will be ignored.
					wdcProgress.ActualProgress = wdcProgress.MaxProgress;
				}
				UpdateProgress(wdcProgress, ProgressReportGranularity.Module, 0, Properties.Resources.Progress_Done);
			}
			catch (WdcAccessException)
			{
				// Access exceptions pass through unchanged. Only other exceptions are wrapped
				// below, so callers can catch WdcAccessException for every failure.
				throw;
			}
			catch (OperationCanceledException)

			{
				// wdcProgress can still be null here if cancellation happened before it was
				// created.
				UpdateProgress(wdcProgress, ProgressReportGranularity.Module, 0,
					Properties.Resources.Progress_Cancel);
				throw;
			}
			catch (Exception ex)
			{
				throw new WdcAccessException(
					string.Format(
						"Unexpected error: {0} See inner exception for further information.",
						ex.Message), ex);
			}
			finally
			{
				if (_communicationService != null)
				{
					_communicationService.OnMailBoxSynchronize -= _communicationService_OnMailBoxSynchronize;
					_communicationService.OnMailBoxError -= _communicationService_OnMailBoxError;
				}
				_communicationService?.CloseConnection();
			}
		}

		/// <summary>
		/// Creates and returns a stream containing the merged project.
		/// </summary>
		/// <returns>Stream containing the merged project</returns>
		public Stream GetMergedProjectStream()
		{
			// This is available only after WriteParameter has loaded a project. It reflects the
			// parameter values applied during the sync.
			if (_mergedSolution == null)
			{
				throw new WdcAccessException("The merged project is null.");
			}

			var outputStream = new MemoryStream();
			new ProjectDataFileHandler().SaveSolution(_mergedSolution, outputStream);
			// The stream is rewound so callers can read it from the start. The caller owns and
			// disposes it.
			outputStream.Seek(0, SeekOrigin.Begin);
			return outputStream;
		}

		#endregion Public Functions

		#region Events

		private void _communicationService_OnMailBoxError(object sender, EventArgs e)
		{
			_mbxErrorOccurs = true;
		}

		private void _communicationService_OnMailBoxSynchronize(object sender, MbxSync e)
		{
			if (e.State == MbxSync.MbxState.Ready)
			{
				_mbxReady = true;
			}
		}

		#endregion Events

		#region Private Functions

		/// <summary>
		/// calculates the number of steps for a possible write-progress
		/// </summary>
		/// <param name="solution">the projectdata as loaded from the designer</param>
		/// <param name="differencesModules">if an differences files is apllied its contenct devices</param>
		/// <returns>the number of steps the progress will assume for performing all differences</returns>
		protected uint CalculateTotalParameter(Solution solution, IList<DifferencesModule> differencesModules)
		{
			int numParams = 0;
			if (differencesModules != null && differencesModules.Count > 0)
			{
				foreach (var module in differencesModules)
				{
					foreach (var device in module.Devices.Where(d => (d.Changes.OfType<ChangeAddress>().Any()) || (d.Changes.OfType<ChangeParameter>().Any()) || (d.Changes.OfType<ChangeGroup>().Any()) || (d.Changes.OfType<ChangeScene>().Any())))
					{
						var pdev = FindDeviceInSolution(solution, module.LogicalIndex, device);
						if (pdev != null && pdev.Address.HasValue)
						{
							numParams += device.Changes.OfType<ChangeParameter>().Count(); // parameter
							numParams += device.Changes.OfType<ChangeScene>().Count(); // scenes
							// A group change rewrites all 32 groups in SendGroupCommands, so it
							// costs 32 steps no matter how many bits changed.
							numParams += device.Changes.OfType<ChangeGroup>().Any() ? 32 : 0; //groups
						}
					}

					numParams += this.CalculateAddressChangeCommands(solution, module);
				}
			}
			else
			{
				// calculate all
				foreach (Module647 module in solution.Modules)
				{
					List<Device> devices = CreateDevList(module.Project.Devices);

					foreach (Device dev in devices)
					{
						List<DP.Parameter> parms =
							dev.Parameters.Select(v => v.Definition).Where(
								x => x.IsReadOnly == false).ToList();
						numParams += parms.Count;
						// calculate group and scene write parameters only if control type is control gear
						if (dev is ControlGear)
						{
							// 48 is the 32 group steps plus the 16 scene steps written per
							// control-gear device.
							numParams += 48;
						}
					}

					// calculate group and scene write parameters only if control type is control gear
					if (devices.OfType<ControlGear>().Any())
					{
						// This adds once more per module for the 32 group clears and 16 scene
						// clears that ClearAllGroupsAndScenes broadcasts.
						numParams += 48;
					}
				}
			}
			return (UInt32)numParams;
		}

		/// <summary>
		/// assumed tp be the total number of address commands
		/// </summary>
		private int CalculateAddressChangeCommands(Solution solution, DifferencesModule module)
		{
			Dictionary<uint, ChangeAddress> changes = new Dictionary<uint, ChangeAddress>();

			foreach (
				DifferencesDevice device in
					module.Devices)
			{
				ChangeAddress change = null;
				var pdev = FindDeviceInSolution(solution, module.LogicalIndex, device);
				if (pdev != null)
				{
					change = device.Changes.OfType<ChangeAddress>().FirstOrDefault();
					// A pair of changes that swap two addresses (A to B and B to A) is counted
					// only once, because the replace command is issued only for the first entry of
					// the pair.
					if (change != null && changes.Values.FirstOrDefault(v =>
							v.NewValue == change.OldValue && v.OldValue == change.NewValue) == null
						&& change.OldValue != ("")) // changes without an old address are not counted
					{
						// Dictionary.Add throws if two differences entries resolve to the same
						// device Id.
						changes.Add(pdev.Id, change);
					}
				}
			}
			return changes.Count;
		}

		/// <summary>
		/// Searches for a device in a given controller solution.
		/// </summary>
		private Device FindDeviceInSolution(Solution solution, int moduleLogicalIndex, DifferencesDevice diffDevice)
		{
			var pmodule = solution.Modules.FirstOrDefault(m => m.PositionRelative == moduleLogicalIndex);

			if (pmodule != null)
			{
				return FindDeviceInProject(pmodule.Project, diffDevice);
			}
			return null;
		}

		/// <summary>
		/// Searches for a device in a given module project.
		/// </summary>
		private Device FindDeviceInProject(Project project, DifferencesDevice diffDevice)
		{
			return project.Devices.FirstOrDefault(d => d.Id == diffDevice.Id);
		}

		/// <summary>
		/// parses designer string to communication library type
		/// </summary>
		/// <param name="device">device of the designer</param>
		/// <returns>matching communication</returns>
		protected DC.KindOfControl GetKoc(Device device)
		{
			switch (device)
			{
				case ControlGear _:
					return DC.KindOfControl.ControlGear;
				case ControlDeviceMultiControl _:
					return DC.KindOfControl.ControlDevice;
				case OsramMultiControl _:
					return DC.KindOfControl.ControlOsram;
				case TridonicMultiControl _:
					return DC.KindOfControl.ControlTridonic;
				default:
					throw new WdcAccessException(string.Format("Unknown control type {0}", device.GetType().Name));
			}
		}

		/// <summary>
		/// tries to parse a short address value to a byte value
		/// </summary>
		/// <param name="value">short address</param>
		/// <returns>parse result</returns>
		private byte ParseAddress(string value)
		{
			byte result;
			if (!byte.TryParse(value, out result))
			{
				throw new WdcAccessException(string.Format("Invalid short address value {0}.", value));
			}

			return result;
		}

		protected void OpenCommunicationToModule(ICommunicationService communicationService)
		{
			if (!communicationService.OpenConnection())
			{
				throw new WdcAccessCommunicationException(
					string.Format(
						"Connect to {0} and module position {1} failed.", communicationService.Settings.Address, communicationService.Settings.ModulePosition));
			}
		}

		/// <summary>
		/// send parameters to module
		/// </summary>
		/// <param name="activeProject">see above</param>
		/// <param name="wdcProgress">see above</param>
		/// <param name="cancellationToken">see above</param>
		private void SyncConfigToDali(Project activeProject, WdcAccessProgress wdcProgress, CancellationToken cancellationToken, DifferencesModule differences)
		{
			SortableBindingList<Device> devs;
			if (differences != null)
			{
				devs = new SortableBindingList<Device>();
				Dictionary<Device, ChangeAddress> addresses = new Dictionary<Device, ChangeAddress>();
				foreach (DifferencesDevice device in differences.Devices)
				{
					var pdev = FindDeviceInProject(activeProject, device);
					if (pdev != null)
					{
						devs.Add(pdev);
						ChangeAddress change = device.Changes.OfType<ChangeAddress>().FirstOrDefault();
						// This uses the same swap rule as CalculateAddressChangeCommands, so the
						// progress estimate and the commands sent stay consistent. Only the first
						// device of a mirrored pair gets a ReplaceShortAddress call.
						if (change != null && addresses.Values.FirstOrDefault(v =>
							v.NewValue == change.OldValue && v.OldValue == change.NewValue) == null)
						{
							addresses.Add(pdev, change);
						}
					}
				}

				foreach (var addressChange in addresses)
				{
					// A change with no old address creates no command here. An empty new address
					// means the short address is deleted instead of replaced.
					if (addressChange.Value.OldValue != "")
					{
						var oldAddress = ParseAddress(addressChange.Value.OldValue);
						if (addressChange.Value.NewValue == "")
						{
							_communicationService.ModuleCommunicationService.DeleteShortAddress(GetKoc(addressChange.Key),
								oldAddress, addressChange.Key.DeviceType, true);

							UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 1,
								string.Format(
								Properties.Resources.Progress_DeleteShortAddress, oldAddress, addressChange.Key.Name));

						}
						else
						{
							var newAddress = ParseAddress(addressChange.Value.NewValue);

							_communicationService.ModuleCommunicationService.ReplaceShortAddress(
								GetKoc(addressChange.Key), oldAddress, newAddress, byte.MaxValue,
								0,
								0);

							UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 1,
								string.Format(
								Properties.Resources.Progress_ReplaceShortAddress, addressChange.Key.Name, oldAddress, newAddress));

						}
					}
				}
			}
			else
			{
				devs = activeProject.Devices;
			}

			// If the device set fails the read/write check, nothing more is written for this
			// module. Any address commands above have already been sent.
			if (!WdcExtensions.CanPerformReadWriteOperation(devs).Success)
			{
				return;
			}

			List<Device> readWriteDevices = CreateDevList(devs);

			List<ParameterValue> broadcastParameterValues = new List<ParameterValue>();

			// Broadcast parameters are written only on a full sync. With differences, only the
			// changed parameters are written for each device further down.
			if (differences == null)
			{
				UpdateProgress(wdcProgress, ProgressReportGranularity.Module, 0, Properties.Resources.Progress_StartWriteSettingsBroadcast);
				//first broadcast parameters
				foreach (DP.Parameter curParameter in DeviceTypeDefinitions.AllParameters)
				{
					CheckAbortConditions(cancellationToken);

					// This takes the value for the parameter across all devices. Only values that
					// are writable and allowed as broadcast are sent once for the whole bus.
					ParameterValue value = devs.GetParameterValue(curParameter);
					if (value != null && !value.Definition.IsReadOnly && value.Definition.CanWriteBroadcast)
					{
						broadcastParameterValues.Add(value);
						//send broadcast only for main device (not created in UpdateParameterList)
						if (readWriteDevices.Any())
						{
							if (wdcProgress != null)
							{
								// one device times broadcast count
								wdcProgress.BroadcastDeviceCount =
									(uint)
									devs.WithParamType(curParameter.Parent)
										.Count(d => d.Address != null);
							}
							WdcExtensions.WriteSettingsToDevice(null, _communicationService, new[] { value }, wdcProgress, true);
						}
					}
				}
				UpdateProgress(wdcProgress, ProgressReportGranularity.Module, 0, Properties.Resources.Progress_StartWriteSettingsBroadcastFinished);

			}

			// create groups and scenes only for main devices
			if (readWriteDevices.Count(d => d.ControlType == ControlType.MultiMaster) > 0)
			{
				// remove all groups and scenes
				if (differences == null)
				{
					UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 0, Properties.Resources.Progress_RemoveGroupsAndScenesFromDevices);
					// Every group and scene is cleared by broadcast before each device's own
					// groups and scenes are written. This order matters because writing groups
					// before the clear would wipe them out.
					ClearAllGroupsAndScenes(wdcProgress, cancellationToken);
					UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 0, Properties.Resources.Progress_RemoveGroupsAndScenesFromDeviceFinished);
					foreach (Device dev in readWriteDevices.Where(d => d.ControlType == ControlType.MultiMaster))
					{
						CheckAbortConditions(cancellationToken);

						//add groups
						SetGroupsToDevice(dev, wdcProgress, cancellationToken);

						//add scenes
						SetScenesToDevice(dev, wdcProgress, cancellationToken);
					}
				}
				else
				{
					foreach (Device dev in readWriteDevices.Where(d => d.ControlType == ControlType.MultiMaster))
					{
						DifferencesDevice diffDevice = GetDifferencesDevice(differences, dev.Id);
						if (diffDevice != null)
						{
							//add groups
							SendGroupCommands(_communicationService, dev, diffDevice, wdcProgress, cancellationToken);

							//add scenes
							SendSceneCommands(_communicationService, dev, diffDevice, wdcProgress, cancellationToken);
							CheckAbortConditions(cancellationToken);
						}
					}
				}
			}

			//write parameters, skip broadcasts
			foreach (Device dev in readWriteDevices)
			{
				CheckAbortConditions(cancellationToken);

				List<ParameterValue> writeParameterValues;
				if (differences == null)
				{
					// Parameters already sent as a broadcast are skipped. They are matched by
					// definition reference, so this relies on the definitions being shared
					// instances.
					writeParameterValues = dev.Parameters.Where(x => broadcastParameterValues.All(y => !ReferenceEquals(y.Definition, x.Definition))).ToList();
				}
				else
				{
					writeParameterValues = GetChangedParameter(dev, differences);
				}
				WdcExtensions.WriteSettingsToDevice(dev, _communicationService, writeParameterValues, wdcProgress, true);
			}
		}

		private void SendGroupCommands(ICommunicationService communication, Device device, DifferencesDevice diffDevice, WdcAccessProgress wdcProgress, CancellationToken cancellationToken)
		{
			ChangeGroup groupChange = diffDevice != null ? diffDevice.Changes.OfType<ChangeGroup>().FirstOrDefault() : null;

			if (groupChange != null)
			{
				uint groups;
				// The new group value is a 32-bit mask, with bit i meaning membership in group i.
				// For example, 5 means groups 0 and 2. Every group is written, including those
				// whose bit is clear, which removes memberships that are no longer wanted.
				if (device.Address != null && uint.TryParse(groupChange.NewValue, out groups))
				{
					for (int i = 0; i < 32; i++)
					{
						CheckAbortConditions(cancellationToken);

						//groups above 15 are virtual groups
						if (i > 15)
						{
							communication.ModuleCommunicationService.VirtualGroupAssignment(
								device.Address.Value, (byte)i,
								((groups >> i) & 1) != 0, true);
						}
						else
						{
							communication.ModuleCommunicationService.GroupAssignementStandard
								(DC.KindOfControl.ControlGear, device.Address.Value, DC.AddressType.ShortAddressCmd,
								(byte)i, ((groups >> i) & 1) != 0, true);
						}
						UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 1, string.Format(Properties.Resources.Progress_SetDeviceToGroup, device.Name, i));
					}
				}
			}
		}

		private void SendSceneCommands(ICommunicationService communication, Device device, DifferencesDevice diffDevice, WdcAccessProgress wdcProgress, CancellationToken cancellationToken)
		{
			IEnumerable<ChangeScene> sceneChanges = diffDevice != null ? diffDevice.Changes.OfType<ChangeScene>() : null;

			if (sceneChanges != null)
			{
				foreach (ChangeScene sceneChange in sceneChanges)
				{
					CheckAbortConditions(cancellationToken);

					byte assignValue;
					if (device.Address != null && byte.TryParse(sceneChange.NewValue, out assignValue))
					{
						communication.ModuleCommunicationService.SceneAssignement(device.Address.Value,
							DC.AddressType.ShortAddressCmd, (byte)sceneChange.Index,
							assignValue, (assignValue != 255), true);

						UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 1, string.Format(Properties.Resources.Progress_SetSceneForDevice, device.Name, sceneChange.Index));
					}
				}
			}
		}

		private DifferencesDevice GetDifferencesDevice(DifferencesModule differences, UInt32 deviceID)
		{
			return differences.Devices.FirstOrDefault(d => d.Id == deviceID);
		}

		private List<ParameterValue> GetChangedParameter(Device device, DifferencesModule differences)
		{
			List<ParameterValue> parameterResult = new List<ParameterValue>();

			UInt32 deviceId = device.Id;
			int? instanceIndex = null;
			// Child controls and features carry their changes under the owning device's Id. The
			// instance index tells which child of that device a change belongs to. A feature
			// directly under a multi-control has a null index.
			if ((device is ControlDeviceChildControl) || (device is ControlDeviceFeature))
			{
				if (device.Parent != null)
				{
					if ((device.Parent) is ControlDeviceMultiControl)
					{
						deviceId = ((Device)device.Parent).Id;
						instanceIndex = (device is ControlDeviceFeature) ? (int?)null : device.Parent.IndexOf(device);
					}
					else
					{
						deviceId = ((Device)(device.Parent.Parent)).Id;
						instanceIndex = device.Parent.Parent.IndexOf(device.Parent);
					}
				}
			}

			IEnumerable<ChangeParameter> diffParameters = GetDifferencesDevice(differences, deviceId)?.Changes.OfType<ChangeParameter>();

			if (diffParameters == null)
			{
				diffParameters = new List<ChangeParameter>();
			}

			foreach (ChangeParameter diffParameter in diffParameters)
			{
				ParameterValue parameter = device.Parameters.FirstOrDefault(p => p.DefinitionPath == diffParameter.Key);
				if (parameter != null)
				{
					// Only changes for this instance are applied. Comparing nullable ints means a
					// null index matches only a null index.
					if (diffParameter.InstanceIndex == instanceIndex)
					{
						// Setting StringValue changes the project's parameter value itself, so the
						// written value is also what GetMergedProjectStream later saves.
						parameter.StringValue = diffParameter.NewValue;
						parameterResult.Add(parameter);
					}
				}
			}

			return parameterResult;
		}

		private void ClearAllGroupsAndScenes(WdcAccessProgress wdcProgress, CancellationToken cancellationToken)
		{
			//clear all groups 0..31 (broadcast groups + virtual groups)
			for (int i = 0; i < 32; i++)
			{
				CheckAbortConditions(cancellationToken);

				if (i < 16)
				{
					_communicationService.ModuleCommunicationService.GroupAssignementStandard(DC.KindOfControl.ControlGear, 0, DC.AddressType.GroupAddressCmd,
						(byte)i, false, true);
				}
				else
				{
					_communicationService.ModuleCommunicationService.ClearVirtualGroup((byte)i);
				}
				UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 1, string.Format(Properties.Resources.Progress_RemoveGroup, i));
			}

			// save standard
			_communicationService.ModuleCommunicationService.SaveParamsToEeprom(DC.KindOfControl.ControlGear);

			// clear scenes
			for (int i = 0; i < 16; i++)
			{
				CheckAbortConditions(cancellationToken);

				_communicationService.ModuleCommunicationService.SceneAssignement(0, DC.AddressType.GroupAddressCmd,
					(byte)i, 255, false, true);
				UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 1, string.Format(Properties.Resources.Progress_RemoveScene, i));
			}
		}

		/// <summary>
		/// sets scenes to a device and updates the progress
		/// </summary>
		private void SetScenesToDevice(Device dev, WdcAccessProgress wdcProgress, CancellationToken cancellationToken)
		{
			UpdateProgress(wdcProgress, ProgressReportGranularity.Device, 0, string.Format(Properties.Resources.Progress_SetScenesToDevice, dev.Name));

			uint writtenScenes = 0;
			for (int sn = 0; sn < 16; sn++)
			{
				CheckAbortConditions(cancellationToken);

				if (dev.IsInScene(sn))
				{
					_communicationService.WriteSceneToDevice(dev, sn, true);
					UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 1, string.Format(Properties.Resources.Progress_SetSceneForDevice, dev.Name, sn));

					writtenScenes++;
				}
			}
			// finish progress
			UpdateProgress(wdcProgress, ProgressReportGranularity.Device, 16 - (writtenScenes), string.Format(Properties.Resources.Progress_SetScenesToDeviceFinished, dev.Name));
		}

		/// <summary>
		/// sets groups to a device and updates the progress
		/// </summary>
		private void SetGroupsToDevice(Device dev, WdcAccessProgress wdcProgress, CancellationToken cancellationToken)
		{
			bool virtGroup = false;
			if (dev.ControlType == ControlType.MultiMaster)
			{
				UpdateProgress(wdcProgress, ProgressReportGranularity.Device, 0, string.Format(Properties.Resources.Progress_SetGroupsToDevice, dev.Name));

				uint writtenGroups = 0;
				for (int gr = 0; gr < 32; gr++)
				{
					CheckAbortConditions(cancellationToken);

					if (dev.IsInGroup(gr))
					{
						if (dev.Address != null)
						{
							if (gr < 16)
							{
								_communicationService.ModuleCommunicationService.GroupAssignementStandard(DC.KindOfControl.ControlGear, dev.Address.Value,
									DC.AddressType.ShortAddressCmd, (byte)gr, true, true);
							}
							else
							{
								virtGroup = true;
								_communicationService.ModuleCommunicationService.VirtualGroupAssignment(dev.Address.Value, (byte)gr, true,
									true);
							}
							UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 1, string.Format(Properties.Resources.Progress_SetDeviceToGroup, dev.Name, gr));
							writtenGroups++;
						}
					}
				}
				// finish progress
				UpdateProgress(wdcProgress, ProgressReportGranularity.Parameter, 32 - (writtenGroups), string.Format(Properties.Resources.Progress_SetGroupsToDeviceFinished, dev.Name));
			}

			// store to eeprom (is needed also for old format when changed on device because this group commands are executed only post change command)
			if (dev.ControlType == ControlType.MultiMaster && _communicationService != null && _communicationService.MbxIsConnected & virtGroup)
			{
				_communicationService.ModuleCommunicationService.SaveParamsToEeprom(DC.KindOfControl.ControlGear);
			}
		}

		/// <summary>
		/// Flattens the list of devices by their children and removes devices that are not read and writeable
		/// </summary>
		/// <param name="devices">filter to be applied</param>
		/// <returns>subset of projectdata devices that passed the filter</returns>
		private List<Device> CreateDevList(IEnumerable<Device> devices)
		{
			List<Device> ldevices = devices.ToList();
			// The parameter lists are refreshed on the flattened tree before filtering. The
			// refresh can create child devices, and the flatten is then repeated so those children
			// are included.
			DeviceTypeDefinitions.UpdateParameterList(ldevices.GetAllChildren<Device>());
			return (from x in ldevices.GetAllChildren<Device>() where x.CanReadWrite() select x).ToList();
		}

		private void UpdateProgress(WdcAccessProgress progress, ProgressReportGranularity granularity, uint countUp, string message)
		{
			WdcExtensions.UpdateProgress(progress, (Oblerio.Dali.WDC.Utils.ProgressReportGranularity)granularity, countUp, message);
		}

		/// <summary>
		/// Provides connection settings
		/// </summary>
		private ConnectionSettings GetBasicConnectionSettings()
		{
			return new ConnectionSettings()
				{
					ConnectionType = ConnectionSettings.ConnectType.Ethernet,
					ConnectionLibrary = ConnectionSettings.ConnectLibrary.WbcCom,
					CommunicationTimeout = 15,
					RestartTimeout = 10,
					ProcessDataImageSize = 24,
					MailboxInputMuxChannels = 4,
					MailboxInputStartOffset = 1,
					MailboxOutputMuxChannels = 4,
					MailboxOutputStartOffset = 1,
					MailboxSize = 23,
					WaitAfterZeroInMs = 1500
				};
		}

		/// <summary>
		/// returns module information for all modules of controller with given moduleId (647)
		/// </summary>
		protected List<ModuleInformation> Get647ModulesInformation(ICommunicationService communicationService)
		{
			OpenCommunicationToModule(communicationService);

			// Controllers without this support are rejected before any module query.
			if (!communicationService.IsTcmSupported())
			{
				throw new WdcAccessCommunicationException(
					$"The selected controller with IP {communicationService.Settings.Address} is not supported.");
			}

			// get fill state
			if (!communicationService.EnableControlMode(0, true))
			{
				throw new WdcAccessCommunicationException(
					$"Communication to modules on controller with IP {communicationService.Settings.Address} (currently) not available.");
			}

			// get module states
			List<ModuleInformation> modulesInformation = communicationService.GetModuleInformation(DaliSubBusId);
			// A null result means the query failed, while an empty list means no matching modules
			// were found. The caller treats the empty list separately.
			if (modulesInformation == null)
			{
				throw new WdcAccessCommunicationException("Getting module information failed.");
			}
			return modulesInformation;
		}

		protected void CheckAbortConditions(CancellationToken cancellationToken)
		{
			// The flag is set by the mailbox error event and cleared when a run starts.
			if (_mbxErrorOccurs)
			{
				throw new WdcAccessCommunicationException("Mailbox error occurs. Communication closed...");
			}

			cancellationToken.ThrowIfCancellationRequested();
		}

		#endregion Private Functions
	}
}
