/*
 * Runs live OBD-II PID reading over an adapter channel. StartInitDevice queues five
 * not-yet-started setup tasks: reset, initialize, protocol, supported PIDs and O2 locations.
 * OnCommunicationEvent starts the next task each time the adapter's request queue for the current
 * stage runs dry. The tasks wrap async lambdas, so each one completes at its first await, and
 * channel events move the work forward rather than awaiting the tasks. After StartListening builds
 * SelectedPIDS and switches to the normal queue set, OnAdapterEvent stores each reply at
 * LivePIDRequestIndex, advances the index and sends the next request, while StopAll, IsPaused and
 * the plotArraySync gate can halt or hold that loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using OxyPlot;

using OS.OBDII.Communication;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;

namespace OS.OBDII.ViewModels
{
	/// <summary>
	/// OBD2_PIDS view model.
	/// </summary>
	public class OBD2PIDSViewModel : CommViewModel, IViewModel
	{
		/// <summary>
		/// Collects reply text across DataReceived events until a chunk ends with the prompt. It is
		/// cleared after each reply is handled, so stale text never reaches the next parse.
		/// </summary>
		protected StringBuilder rawStringData = new StringBuilder();
		/// <summary>
		/// Four plot models are created once in the constructor and reused every session.
		/// StartListening assigns them to the first four selected plottable PIDs, so at most four
		/// plots are shown.
		/// </summary>
		private readonly DataPlotModel[] PlotArray = new DataPlotModel[4];
		private bool usePlots;
		private string monitorGridTitle = "Since DTCs Cleared";
		private string vin = string.Empty;
		private Readiness tempReadinessObject = new Readiness();
		private string pauseButtonText = "Pause";
		private string startStopButtonText = "Back";
		private ObservableCollection<DataPlotModel> plotData;
		private string communicationChannel = "<None>";
		private List<int> CodesToRemove = new List<int>();
		private bool canStartStop = true;
		private bool isLive = false;
		private int dtcCount;
		/// <summary>
		/// Set by StopLive and cleared by StartInitDevice. While it is set, incoming data closes
		/// the channel, adapter events are ignored and SendLivePIDRequest sends nothing.
		/// </summary>
		private bool StopAll;
		private List<O2Location> O2Locations = new List<O2Location>();
		private ObservableCollection<IPid> selectedPIDS;
		public CollectionView SelectedPIDSView;
		private ObservableCollection<IPid> supportedPIDS;
		/// <summary>
		/// Counts plottable requests made in the current pass through SelectedPIDS. It is reset to
		/// 0 when the pass wraps, and it caps plotted polling at PlotArray.Length.
		/// </summary>
		private int requestPlotIndex;
		/// <summary>
		/// Position in SelectedPIDS of the PID now being polled. The PIDResponse handler reads
		/// SelectedPIDS at this index to find the PID a reply belongs to, so it must stay unchanged
		/// between sending a request and handling its reply.
		/// </summary>
		private int LivePIDRequestIndex;
		private bool IsPaused;
		private StringBuilder sb = new StringBuilder();
		/// <summary>
		/// Held by ResetPlots while it clears the plot models.
		/// </summary>
		private object _PlotsLock = new object();
		/// <summary>
		/// Maps each selected supported PID code to the code of the entry placed in SelectedPIDS.
		/// Dictionary.Add throws on a duplicate key, so StartListening clears the map before
		/// refilling it.
		/// </summary>
		private Dictionary<uint, uint> PidSelectedMap = new Dictionary<uint, uint>();
		private string runButtonText = "Start";
		/// <summary>
		/// Starts signalled. GetSupportedPIDs resets it when it sends its query, and the ECUList
		/// event sets it again once the PID list is merged; GetO2Locations waits on it for up to
		/// five seconds.
		/// </summary>
		private ManualResetEvent SupportedPidsLoaded = new ManualResetEvent(true);
		/// <summary>
		/// A manual gate around the plot models. It is reset while plot data is being reset or
		/// appended, and waited on before the data is advanced or redrawn.
		/// </summary>
		private ManualResetEvent plotArraySync = new ManualResetEvent(true);
		protected override OBD2DeviceAdapter OBD2Adapter { get; } = new OBD2DeviceAdapter(null);
		public event ViewModelEvent ModelEvent;
		public event RequestPopup NeedYesNoPopup;
		/// <summary>
		/// Gets a value indicating whether to allow navigation away from this view model page or not
		/// </summary>
		public bool CanExitPage => this.IsCommunicating || this.IsPaused == true ? false : true;
		/// <summary>
		/// Gets the height of the plot.
		/// </summary>
		/// <value>The height of the plot.</value>
		public int PlotHeight
		{
			// Read from the shared shell model on every get. Start raises a change for it so the
			// view picks up a new height.
			get => AppShellModel.Instance.PlotHeight;
		}
		/// <summary>
		/// Gets or sets a value indicating whether this instance is communicating.
		/// </summary>
		/// <value><c>true</c> if this instance is communicating; otherwise, <c>false</c>.</value>
		public override bool IsCommunicating
		{
			get => base.IsCommunicating;
			set
			{
				base.IsCommunicating = value;
				// CanExitPage is derived from IsCommunicating, so its binding must be told when
				// IsCommunicating changes.
				OnPropertyChanged(nameof(CanExitPage));
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether the display shows metric or English units.
		/// </summary>
		/// <value><c>true</c> if metric should be used; otherwise, <c>false</c> for English.</value>
		public override bool UseMetric
		{
			get => base.UseMetric;
			set
			{
				// Existing points are cleared before the unit system flips, so values in the old
				// units are not joined to values in the new ones.
				if (this.usePlots)
				{
					ResetPlots();
				}
				base.UseMetric = value;
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether to use plots or not.
		/// </summary>
		public bool UsePlots
		{
			get => usePlots;
			set
			{
				// Data is cleared whenever plots were on, both when turning them off and when
				// setting them on again.
				if (usePlots)
				{
					ResetPlots();
				}

				SetProperty(ref usePlots, value);
			}
		}
		/// <summary>
		/// Closes the gate, then clears each model under the lock, swallowing a failure on one plot
		/// so the rest still clear, then reopens the gate. The body has no await, so all of it runs
		/// before the task is returned.
		/// </summary>
		private async Task ResetPlots()
		{
			plotArraySync.Reset();
			lock (_PlotsLock)
				for (int i = 0; i < PlotArray.Length; i++)
				{
					try
					{
						PlotArray[i].ResetData();
					} catch (Exception)
					{ }
				}
			plotArraySync.Set();
		}
		private void InvalidatePlots()
		{
			// Runs on a pool thread so that waiting for the gate does not block the caller. The
			// redraw itself is posted to the main thread, and it stops at the first plot it finds
			// with UsePlots turned off.
			Task.Factory.StartNew(() =>
			{
				plotArraySync.WaitOne();
				MainThread.InvokeOnMainThreadAsync(()=>
				{
					for (int i = 0; i < PlotArray.Length; i++)
					{
						if (!UsePlots)
						{
							break;
						}
						try
						{
							PlotArray[i].InvalidatePlot(false);
						} catch (Exception){}
					}
				});
			});
		}
		/// <summary>
		/// Gets or sets the plot data.
		/// </summary>
		/// <value>The plot data.</value>
		public ObservableCollection<DataPlotModel> PlotData
		{
			get => plotData;
			set => SetProperty(ref plotData, value);
		}
		/// <summary>
		/// Gets a value indicating whether this instance has plottable PIDs selected.
		/// </summary>
		public bool PlottablePidsSelected
		{
			// True only when start/stop is enabled and at least one supported PID is both selected
			// and plottable. For example, with canStartStop false the result is false whatever is
			// selected.
			get
			{
				if (this.canStartStop)
					if (this.supportedPIDS != null)
						
						return this.supportedPIDS.Any(p => (p.IsSelected && p.CanPlot));
					else
						return false;
				else
					return false;
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether this instance is live.
		/// </summary>
		/// <value><c>true</c> if this instance is live; otherwise, <c>false</c>.</value>
		public bool IsLive
		{
			get => isLive;
			set
			{
				SetProperty(ref isLive, value);
				// CanRefreshSupportedPIDS depends on IsLive, so its binding is refreshed here.
				OnPropertyChanged(nameof(CanRefreshSupportedPIDS));
			}
		}
		/// <summary>
		/// Gets or sets the VIN of the vehicle.
		/// </summary>
		/// <value>The VIN.</value>
		public string VIN
		{
			get => vin;
			set => SetProperty(ref vin, value);
		}
		/// <summary>
		/// Gets or sets the dtc count, for the Clear DTC button (hidden if 0)
		/// </summary>
		/// <value>The dtc count.</value>
		public int DTCCount
		{
			get => dtcCount;
			set => SetProperty(ref dtcCount, value);
		}
		/// <summary>
		/// Gets or sets the selected PIDS.
		/// </summary>
		/// <value>The selected PIDS.</value>
		public ObservableCollection<IPid> SelectedPIDS
		{
			get => selectedPIDS;
			set => SetProperty(ref selectedPIDS, value);
		}
		/// <summary>
		/// Gets or sets the supported PIDS.
		/// </summary>
		/// <value>The supported PIDS.</value>
		public ObservableCollection<IPid> SupportedPIDS
		{
			get => supportedPIDS;
			set => SetProperty(ref supportedPIDS, value);
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="OBD2PIDSViewModel"/> view model.
		/// </summary>
		/// <param name="appShell">The AppShell object reference.</param>
		public OBD2PIDSViewModel(IOBDIICommonUI appShell) : base(appShell)
		{
			// The base constructor has already received appShell before this check runs.
			if (appShell == null)
			{
				throw new NullReferenceException($"{nameof(OBD2PIDSViewModel)}..ctor - appShell cannot be null");
			}
			this.Title = "OBDII PIDs";
			this.ResetFields();
			this.SupportedPIDS = new ObservableCollection<IPid>();
			this.SelectedPIDS = new ObservableCollection<IPid>();
			this.PlotData = new ObservableCollection<DataPlotModel>();
			this.IsPaused = false;
			// The plot models are built once here. Later sessions reset and reassign them rather
			// than replacing them.
			for (int i = 0; i < PlotArray.Length; i++)
			{
				PlotArray[i] = new DataPlotModel();
			}
			EmptyGridMessage = string.Empty;
		}
		/// <summary>
		/// Notification event from the base view model, that a communications error has occurred, and communication has timed out.
		/// </summary>
		/// <param name="sender">Sender.</param>
		protected override void OnCommTimeout(object sender)
		{
			// When paused, a timeout only clears the retry count. Otherwise _RetryCounter++ < 5
			// holds for counts 0 to 4, giving five retries before the sixth timeout gives up.
			base.OnCommTimeout(sender);
			ActivityLEDOff();
			if (this.IsPaused)
			{
				this._RetryCounter = 0;
			} else
			{
				if (_RetryCounter++ < 5)
				{
					ResetCommTimeout(false);
					// A resend happens only in the normal queue set. During setup stages the timer
					// is restarted but no request is repeated.
					if (AppShellModel.Instance.CommunicationService.IsConnected)
					{
						if (OBD2Adapter.CurrentQueueSet == QueueSets.normal)
							Task.Factory.StartNew(SendLivePIDRequest);
					}
				}
				else
				{
					// Giving up rewinds polling to the first PID, marks an error and closes the
					// channel with a message for the user.
					this._RetryCounter = 0;
					LivePIDRequestIndex = 0;
					ErrorExists = true;
					IsCommunicating = false;
					Negotiating = false;
					CloseCommService();
					StatusMessage = "No Response From Vehicle";
					EmptyGridMessage = "** No Data **";
				}
			}
		}
		/// <summary>
		/// Closes the communication service.
		/// </summary>
		public override void CloseCommService()
		{
			// The timeout is cancelled before closing, so no retry fires against a channel that is
			// closing.
			base.CancelCommTimeout();
			base.CloseCommService();
			this.RunButtonText = "Start";
			this.IsPaused = false;
			this.IsLive = false;
			this.Negotiating = false;
			// An error message set earlier is kept; only a clean close shows "Ready".
			if (!this.ErrorExists)
			{
				this.StatusMessage = "Ready";
			}
			GC.Collect();
		}
		/// <summary>
		/// Gets or sets the system protocol identifier.
		/// </summary>
		/// <value>The system protocol identifier.</value>
		public int SystemProtocolID
		{
			get => OBD2Device.SystemProtocolID;
			set
			{
				OBD2Device.SystemProtocolID = value;
				OnPropertyChanged();
			}
		}
		/// <summary>
		/// Back this instance.
		/// </summary>
		public override void Back()
		{
			// Disables start/stop first. While live, this only stops polling and stays on the
			// page; otherwise it closes the channel, clears the PID lists and asks any listener to
			// change to LiveHomePage.
			CanStartStop = false;
			if (IsLive)
			{
				RunButtonText = "Start";
				StopLive();
				return;
			}

			CloseCommService();
			ClearSupportedPIDS();
			if (ModelEvent != null)
			{
				IsBusy = true;
				using (ViewModelEventArgs args = new ViewModelEventArgs { EventType = ViewModelEventEventTypes.ChangePage, dataObject = "LiveHomePage" })
				{
					ModelEvent(this, args);
				}
			}
		}
		/// <summary>
		/// Stop this instance. Same as Back()
		/// </summary>
		public void Stop()
		{
			Back();
		}
		/// <summary>
		/// Stops live polling of PIDs.
		/// </summary>
		private void StopLive() 
		{
			// StopAll makes the next DataReceived event close the channel and makes OnAdapterEvent
			// drop events. Calling SupportedPIDSelectionChanged with nulls then recomputes
			// CanStartStop and the plot flag from the current selections.
			StopAll = true;
			if (IsPaused)
				IsPaused = false;
			CloseCommService();
			SupportedPIDSelectionChanged(null, null);
		}

		/// <summary>
		/// True while connected but still in one of the setup queue sets, not yet polling.
		/// </summary>
		bool gettingConnected => AppShellModel.Instance.CommunicationService.IsConnected && OBD2Adapter.CurrentQueueSet != QueueSets.normal;
		/// <summary>
		/// Starts this instance.
		/// </summary>
		public virtual void Start()
		{
			// Refreshes the UseMetric and PlotHeight bindings. When idle, it also reopens the plot
			// gate and turns plots off.
			DataIsTransmitting = false;
			ErrorExists = false;
			OnPropertyChanged(nameof(UseMetric));
			OnPropertyChanged(nameof(PlotHeight));
			if (!IsCommunicating)
			{
				plotArraySync.Set();
				OnPropertyChanged(nameof(PlottablePidsSelected));
				UsePlots = false;
				ErrorExists = false;
				IsBusy = false;
			}

			// Discovery runs only when the preference key is present and setup is not already
			// running. The key is removed first, so each time it is set triggers one discovery.
			if (Preferences.ContainsKey("UserPIDSViewModel_discover_pids") && !gettingConnected)
			{
				Preferences.Remove("UserPIDSViewModel_discover_pids");
				OnPropertyChanged(nameof(PlottablePidsSelected));
				UsePlots = false;
				Initialize();
			}
		}
		/// <summary>
		/// Initializes the device.
		/// </summary>
		public void Initialize()
		{
			// Handlers are detached from the current PID objects before StartInitDevice clears the
			// list, so the discarded objects no longer call SupportedPIDSelectionChanged.
			foreach (IPid pid in SupportedPIDS)
			{
				pid.PropertyChanged -= SupportedPIDSelectionChanged;
			}
			EmptyGridMessage = string.Empty;
			// StartInitDevice returns a task that has not been started, so Start is needed to run
			// it.
			StartInitDevice(true).Start();
		}
		/// <summary>
		/// Gets the supported pids.
		/// </summary>
		/// <returns>The supported pids.</returns>
		protected Task GetSupportedPids()
		{
			// Returns a task that has not started; the caller must Start it. Unlike
			// GetSupportedPIDs, it also clears both PID lists and takes its first command from
			// GetNextQueuedRequest.
			return new Task(async () =>
			{
				StatusMessage = "Reading Supported Pids...";
				ResetFields();
				foreach (IPid pid in SupportedPIDS)
				{
					pid.PropertyChanged -= SupportedPIDSelectionChanged;
				}
				SupportedPIDS.Clear();
				SelectedPIDS.Clear();
				IsCommunicating = true;
				IsPaused = false;
				CanStartStop = false;
				ErrorExists = false;
				OBD2Adapter.CreateQueue(QueueSets.getSuportedPIDS);
				string nextCommand = OBD2Adapter.GetNextQueuedRequest();
				if (nextCommand != null)
				{
					ResetCommTimeout();
					await SendRequest(nextCommand);
				}
			});
		}
		/// <summary>
		/// Handles property changes on supported PIDs and is also called with nulls just to
		/// recompute state. The plot check reads canStartStop before it is updated from the current
		/// selections.
		/// </summary>
		private void SupportedPIDSelectionChanged(object sender, PropertyChangedEventArgs e)
		{
			if (this.canStartStop && !this.PlottablePidsSelected)
			{
				this.UsePlots = false;
			}
			this.OnPropertyChanged(nameof(PlottablePidsSelected));
			// Start/stop is enabled when at least one supported PID is selected.
			this.CanStartStop = supportedPIDS.Any((IPid p) => p.IsSelected);
		}
		/// <summary>
		/// Sends the request to show live PID.
		/// </summary>
		/// <returns>The live PID request.</returns>
		private async Task SendLivePIDRequest()
		{
			// Does nothing when no PIDs are selected, when stopped, or when not communicating,
			// which ends the polling loop.
			if (selectedPIDS.Count < 1)
			{
				return;
			}

			if (StopAll || !IsCommunicating)
			{
				return;
			}
			OBD2Adapter.CurrentRequest = DeviceRequestType.spn;
			IPid pid = SelectedPIDS[LivePIDRequestIndex];
			OBD2Adapter.CurrentLivePIDRequest = (int)pid.Code;
			// The request is "01", the PID code as two lowercase hex digits, the expected response
			// byte count, then CR. For example, code 0x0C with ResponseByteCount 1 gives
			// "010c1\r".
			await SendRequest($"01{pid.Code:x2}{pid.ResponseByteCount}\r");
		}
		/// <summary>
		/// Moves LivePIDRequestIndex to the next PID to poll. Codes with any bit of 0xF000 set are
		/// companion fuel-status entries filled from the PID 03 reply, so they are skipped. The
		/// gate is awaited first so the index does not move during a plot reset or append.
		/// </summary>
		private void AdvanceToNextRequest()
		{
			if (selectedPIDS.Count < 1)
			{
				return;
			}
			plotArraySync.WaitOne();
			if (usePlots)
			{
				bool foundNext = false;
				do
				{
					// With plots on, wrapping past the end restarts the pass, clears the
					// plotted-request count and redraws the plots once per pass.
					if (++LivePIDRequestIndex > SelectedPIDS.Count - 1)
					{
						requestPlotIndex = 0;
						LivePIDRequestIndex = 0;
						if (PlotData.Count > 0)
							InvalidatePlots();
					}
					// With plots on, only plottable PIDs without companion bits are polled. The
					// count check then stops the search once PlotArray.Length such requests have
					// been made in this pass, until the next wrap.
					if ((selectedPIDS[LivePIDRequestIndex].Code & 0xf000)==0 && selectedPIDS[LivePIDRequestIndex].CanPlot)
						foundNext = true;
					foundNext = foundNext && requestPlotIndex++ < PlotArray.Length;
				} while (!foundNext);
			} else
			{
				// Without plots, every PID except the companion entries is polled. For example,
				// with codes [0x03, 0x8003, 0x0C] at index 0, the index steps to 1, skips 0x8003
				// and stops at 2.
				do
				if (++LivePIDRequestIndex > SelectedPIDS.Count - 1)
				{
					LivePIDRequestIndex = 0;
				}
				while ((selectedPIDS[LivePIDRequestIndex].Code & 0xf000) > 0);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is in Drive Cycle Mode.
		/// </summary>
		/// <value><c>true</c> if this instance is drive cycle; otherwise, <c>false</c>.</value>
		public bool IsDriveCycle
		{
			get => isDriveCycle;
			set
			{
				SetProperty(ref isDriveCycle, value);
				OnPropertyChanged(nameof(DTCCount));
			}
		}
		/// <summary>
		/// Gets or sets the monitor grid title.
		/// </summary>
		/// <value>The monitor grid title.</value>
		public string MonitorGridTitle
		{
			get => monitorGridTitle;
			set => SetProperty(ref monitorGridTitle, value);
		}
		private bool isDriveCycle;
		/// <summary>
		/// Gets or sets a value indicating whether to show only PIDS which are not ready, or all PIDS
		/// </summary>
		/// <value><c>true</c> if show only not ready; otherwise, <c>false</c>.</value>
		public bool ShowOnlyNotReady
		{
			get => showOnlyNotReady;
			set => SetProperty(ref showOnlyNotReady, value);
		}
		private bool showOnlyNotReady;
		/// <summary>
		/// Notification event from the base view model, that one adapters event has occurred
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">eventargs / data.</param>
		protected override void OnAdapterEvent(object sender, OBD2AdapterEventArgs e)
		{
			// All handling runs on the main thread because it changes bound collections and
			// properties. Events are ignored while stopped or paused, and any exception ends
			// handling of that event.
			MainThread.InvokeOnMainThreadAsync(() =>
			{
				try
				{
					if (StopAll || IsPaused)
					{
						return;
					}
					object dataObject = null;
					switch (e.EventType)
					{
						case OBD2AdapterEventTypes.PIDResponse:
							// An empty reply still advances and sends the next request, so polling
							// does not stall.
							if (e.Data == null || e.Data.Count() < 1)
							{
								AdvanceToNextRequest();
								Task.Factory.StartNew(SendLivePIDRequest);
								return;
							}
							// The first data byte is the PID code, which picks the decoding case
							// below.
							byte code = e.Data[0];
							dataObject = e.dataObject;
							try
							{
								IPid tPid;
								if (e.dataObject != null && e.Data != null)
								{
									if (dataObject != null)
									{
										// The reply is matched to the PID at the current index,
										// not looked up by its code. A return here still runs the
										// finally block, so polling continues.
										tPid = SelectedPIDS[LivePIDRequestIndex];
										if (tPid == null)
											return;
										switch (code)
										{
											// Status 1 updates the PID 03 entry itself. Statuses 2
											// to 4 update or insert companion entries with codes
											// 0x8003, 0x4003 and 0x2003 just after it, and
											// inactive statuses leave their entries untouched.
											case 3:
												try
												{
													uint expandedBit = 0x8000U;
													IPid nextPid = null;
													FuelSystemStatus[] statuses = dataObject as FuelSystemStatus[];
													if (statuses == null)
														break;
													if (statuses.Count() >= 1)
													{
														if (statuses[0].Active)
														{
															nextPid = SelectedPIDS.FirstOrDefault(p => p.Code == code);
															if (nextPid != null)
															{
																nextPid.Name = "Fuel1Status";
																nextPid.Description = "Fuel System 1 Status";
																nextPid.Value = statuses[0];
															}
														}
													}
													// For code 3 this is 0x8003; the shifted bits below
													// give 0x4003 and 0x2003.
													uint nextExpandedCode = code | expandedBit;
													if (statuses.Count() >= 2)
														if (statuses[1].Active)
														{
															nextPid = SelectedPIDS.FirstOrDefault(p => p.Code == nextExpandedCode);
															if (nextPid == null)
															{
																var sPid = new PID(nextExpandedCode, "Fuel2Status", "Fuel System 2 Status", typeof(string), (i) => i, active: true)
																{
																	Value = statuses[1]
																};
																// The new entry goes right after PID 03. Because its
																// code carries a 0xF000 bit, AdvanceToNextRequest
																// never polls it.
																selectedPIDS.Insert(selectedPIDS.IndexOf(tPid) + 1, sPid);
															} else
															{
																nextPid.Value = statuses[1];
															}
														}
													nextExpandedCode = code | (expandedBit >> 1);
													if (statuses.Count() >= 3)
														if (statuses[2].Active)
														{
															nextPid = SelectedPIDS.FirstOrDefault(p => p.Code == nextExpandedCode);
															if (nextPid == null)
															{
																var sPid3 = new PID(nextExpandedCode | 0x4000, "Fuel3Status", "Fuel System 3 Status", typeof(string), (i) => i, active: true)
																{
																	Value = statuses[2]
																};
																selectedPIDS.Insert(selectedPIDS.IndexOf(tPid) + 2, sPid3);
															} else
															{
																nextPid.Value = statuses[2];
															}
														}
													nextExpandedCode = code | (expandedBit >> 2);
													if (statuses.Count() >= 4)
														if (statuses[3].Active)
														{
															nextPid = SelectedPIDS.FirstOrDefault(p => p.Code == nextExpandedCode);
															if (nextPid == null)
															{
																var sPid4 = new PID(nextExpandedCode | 0x2000, "Fuel4Status", "Fuel System 4 Status", typeof(string), (i) => i, active: true)
																{
																	Value = statuses[3]
																};
																selectedPIDS.Insert(selectedPIDS.IndexOf(tPid) + 3, sPid4);
															} else
															{
																nextPid.Value = statuses[3];
															}
														}
												} catch (Exception)
												{ }
												break;
											// Oxygen sensor voltage PIDs are rounded to 3 decimals
											// in volts for both unit systems. A wrong payload type
											// throws in the cast and is swallowed, and the finally
											// block still runs.
											case >= 0x14 and <= 0x1B:
												O2PID o2Pid = (O2PID)dataObject;
												if (o2Pid == null)
													return;
												tPid.Value = Math.Round(o2Pid.Volts, 3);
												tPid.MetricUnitDescriptor = "V";
												tPid.EnglishUnitDescriptor = "V";
												break;
											case >= 0x24 and <= 0x2B:
												O2WidePIDVolts o2Volt = (O2WidePIDVolts)dataObject;
												if (o2Volt == null)
													return;
												// Wide-range voltage replies switch the PID to a
												// double with three decimal places.
												tPid.ValueType = typeof(double);
												tPid.Value = Math.Round(o2Volt.Volts, 3);
												tPid.MetricUnitDescriptor = "V";
												tPid.EnglishUnitDescriptor = "V";
												tPid.DecimalPlaces = 3;
												break;
											case >= 0x34 and <= 0x3B:
												// Wide-range current replies are shown in milliamps,
												// rounded to 2 decimals.
												O2WidePIDmA o2Amps = (O2WidePIDmA)dataObject;
												if (o2Amps == null)
													return;
												tPid.Value = Math.Round(o2Amps.mA, 2);
												tPid.MetricUnitDescriptor = "mA";
												tPid.EnglishUnitDescriptor = "mA";
												break;
											default:
												tPid.Value = dataObject;
												break;
										}
										if (UsePlots && tPid.CanPlot)
										{
											plotArraySync.WaitOne();
											plotArraySync.Reset();
											DataPlotModel m = PlotData.FirstOrDefault(p => p.Id == tPid.Code);
											if (m != null)
											{
												m.AddDataPoint(Convert.ToDouble(tPid.Value));
												m.Title = tPid.OutputString;
											}
											plotArraySync.Set();
										}
										// The first handled reply marks the session live and
										// enables the Stop button.
										IsLive = true;
										CanStartStop = true;
									}
								}
							} catch (Exception)
							{}
							finally
							{
								// Runs even after exceptions or early returns, which keeps the
								// one-request-at-a-time loop going. The next send runs on a pool
								// thread.
								AdvanceToNextRequest();
								Task.Factory.StartNew(SendLivePIDRequest);
							}
							break;
						// Stores the reply text as the PID's description and sets its response
						// byte count to 1.
						case OBD2AdapterEventTypes.FreezeFrameResponse:
							code = e.Data[0];
							dataObject = e.dataObject;
							if (dataObject != null)
							{
								var fPid = SupportedPIDS.FirstOrDefault(p => p.Code == code);
								if (fPid == null)
									return;
								fPid.Description = (string)dataObject;
								fPid.ResponseByteCount = 1;
							}
							break;
						case OBD2AdapterEventTypes.InfoResponse:
							code = e.Data[0];
							dataObject = e.dataObject;
							if (dataObject != null)
							{
								// Codes 6 to 9 get a response byte count of 2 here. The lines
								// below set 2 and the description for any matching PID.
								switch (code)
								{
									case 6:
										supportedPIDS.Where(p => p.Code == code).FirstOrDefault().ResponseByteCount = 2;
										break;
									case 7:
										supportedPIDS.Where(p => p.Code == code).FirstOrDefault().ResponseByteCount = 2;
										break;
									case 8:
										supportedPIDS.Where(p => p.Code == code).FirstOrDefault().ResponseByteCount = 2;
										break;
									case 9:
										supportedPIDS.Where(p => p.Code == code).FirstOrDefault().ResponseByteCount = 2;
										break;
								}
								var vPid = SupportedPIDS.FirstOrDefault(p => p.Code == code);
								if (vPid == null)
									return;
								vPid.Description = (string)dataObject;
								vPid.ResponseByteCount = 2;
							}
							break;
						case OBD2AdapterEventTypes.ECUList:
							// The ECU with the smallest Id supplies the supported PID list.
							// Existing entries with the same code take its flags, and new entries
							// are added and subscribed to selection changes.
							CancelCommTimeout();
							IsBusy = true;
							var v = OBD2Adapter.ECUList.Where(v => v.Id == OBD2Adapter.ECUList.Min(vEcu => vEcu.Id)).FirstOrDefault();
							if (v != null)
							{
								v.SupportedPIDS.ForEach((s) => {
									IPid sPid = null;
									if ((sPid = SupportedPIDS.FirstOrDefault(p => p.Code == s.Code)) != null)
									{
										if (sPid != s)
										{
											sPid.Active = s.IsVisible && s.IsSupportable;
											sPid.IsFilterable = s.IsFilterable;
											sPid.CanPlot = s.CanPlot;
											sPid.DecimalPlaces = s.DecimalPlaces;
										}
									}
									else
									{
										SupportedPIDS.Add(s);
										s.PropertyChanged += SupportedPIDSelectionChanged;
									}
								});
							}
							// Signalled even when no ECU was found, so GetO2Locations does not
							// wait the full timeout.
							SupportedPidsLoaded.Set();
							Negotiating = false;
							OnPropertyChanged(nameof(CanRefreshSupportedPIDS));
							break;
						case OBD2AdapterEventTypes.PropertyChanged:
							try
							{
								// Sets whichever property of this view model the event names; for
								// example, "VIN" sets VIN. An unknown name gives a null property,
								// and the resulting exception is swallowed.
								var property = this.GetType().GetProperty(e.propertyName);
								property.SetValue(this, e.dataObject);
							} catch (Exception)
							{}
							break;
						case OBD2AdapterEventTypes.CommError:
							// Drops any queued adapter requests and closes the channel, showing
							// the error description.
							ErrorExists = true;
							OBD2Adapter.ClearQueue();
							CloseCommService();
							EmptyGridMessage = "Error";
							StatusMessage = e.Description;
							IsPaused = false;
							CanStartStop = true;
							IsBusy = false;
							IsCommunicating = false;
							break;
						case OBD2AdapterEventTypes.VINRefresh:
							break;
						case OBD2AdapterEventTypes.ECUListRefresh:
							break;
					}
				} catch (Exception)
				{}
			});
		}
		/// <summary>
		/// Notification event from the base view model, that one communications event has occurred
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">eventargs / data.</param>
		protected override async Task OnCommunicationEvent(object sender, ChannelEventArgs e)
		{
			// Runs the request/response chain. Every complete reply either sends the next queued
			// command or, when a stage's queue is empty, starts the next ActionQueue task or
			// closes the channel.
			try
			{
				string nextCommand;
				switch (e.Event)
				{
					case CommunicationEvents.ConnectionOpen:
						IsCommunicating = true;
						IsConnecting = false;
						IsPaused = false;
						StatusMessage = "Connected...";
						// The first setup task or StartListening is started only once the channel
						// is open.
						if (this.ActionQueue.Count > 0)
						{
							this.ActionQueue.Dequeue().Start();
						} else
						{
							RunButtonText = "Start";
						}
						break;
					case CommunicationEvents.ChannelInfoReceived:
					case CommunicationEvents.DataReceived:
						ActivityLEDOff();
						OnPropertyChanged("PlottablePidsSelected");
						// After a stop, the next data closes the channel directly instead of being
						// parsed.
						if (StopAll)
						{
							OBD2Adapter.ClearQueue();
							IsCommunicating = false;
							IsPaused = false;
							CanStartStop = false;
							IsBusy = false;
							ErrorExists = false;
							AppShellModel.Instance.CommunicationService?.Close();
							return;
						}
						rawStringData.Append(System.Text.Encoding.UTF8.GetString(e.data));

						// Replies can arrive in several chunks. They pile up in rawStringData, and
						// nothing is parsed until a chunk ends with the prompt.
						if (e.data[e.data.Length - 1] != OBD2Device.PROMPT)
							return;

						// A recognised adapter message in the collected text is shown as the
						// error, and the session closes.
						if (OBD2Device.CheckForDongleMessages(rawStringData.ToString(), out string dongleMessage))
						{
							ErrorExists = true;
							StatusMessage = EmptyGridMessage = dongleMessage;
							rawStringData.Clear();
							CloseCommService();
							return;
						}
						
						// The timeout is restarted only once a complete reply has arrived.
						ResetCommTimeout(true);

						switch (OBD2Adapter.CurrentQueueSet)
						{
							// Reset replies are not parsed; the next reset command is sent until
							// the queue runs dry.
							case QueueSets.resetAdapter:
								nextCommand = OBD2Adapter.GetNextQueuedRequest();
								if (nextCommand != null)
								{
									rawStringData.Clear();
									await SendRequest(nextCommand);
								} else
								{
									rawStringData.Clear();
									if (ActionQueue.Count < 1)
									{
										CloseCommService();
									}
									else
									{
										this.ActionQueue.Dequeue().Start();
									}
								}
								break;
							case QueueSets.getSystemProtocol:
							case QueueSets.getSuportedPIDS:
							case QueueSets.getO2Bank1S13:
							case QueueSets.getO2Bank2S1D:
								// Setup replies are parsed by the adapter, which is how the
								// protocol, the ECU list and the O2 data reach this view model.
								OBD2Adapter.ParseResponse(rawStringData.ToString());
								rawStringData.Clear();
								nextCommand = OBD2Adapter.GetNextQueuedCommand();
								//If we got a command back, then send it to the device
								if (nextCommand != null)
								{
									await SendRequest(nextCommand);
								} else
								{
									if (this.ActionQueue.Count < 1)
									{
										CloseCommService();
									} else
									{
										this.ActionQueue.Dequeue().Start();
									}
								}
								break;
							case QueueSets.normal:
								switch (OBD2Adapter.CurrentRequest)
								{
									// The header reply is followed by a module-id request with
									// PowerTrainECUID in uppercase hex, for example 0x7DF gives
									// "7DF".
									case DeviceRequestType.requestCanHeader:
										nextCommand = OBD2Device.CreateRequest(OBD2Device.ServiceModes[0], DeviceRequestType.requestModuleId, true, PowerTrainECUID.ToString("X"));
										OBD2Adapter.CurrentRequest = DeviceRequestType.requestModuleId;
										await SendRequest(nextCommand);
										break;
									// The module-id reply starts live polling from the first
									// selected PID.
									case DeviceRequestType.requestModuleId:
										rawStringData.Clear();
										OBD2Adapter.CurrentRequest = DeviceRequestType.unknown;
										StatusMessage = "Live Data...";
										MonitorGridTitle = "Live Data";
										LivePIDRequestIndex = 0;
										await this.SendLivePIDRequest();
										break;

									// This branch only parses live replies. The next request of
									// the loop comes from the PIDResponse branch of
									// OnAdapterEvent.
									default:
										this.IsBusy = false;
										this.Negotiating = false;
										// While paused, the reply is discarded and the index is
										// rewound, so PauseCommand resumes from the first PID.
										if (this.IsPaused)
										{
											CancelCommTimeout();
											LivePIDRequestIndex = 0;
											rawStringData.Clear();
											return;
										}
										OBD2Adapter.ParseResponse(rawStringData.ToString());
										if (rawStringData.ToString().Length < 1)
										{
											OBD2Adapter.ClearQueue();
											IsCommunicating = false;
											IsPaused = false;
											IsBusy = false;
											IsLive = false;
											AdvanceToNextRequest();
											await this.SendLivePIDRequest();
										}
										rawStringData.Clear();
										break;
								}
								break;
							case QueueSets.getDeviceIdentifier:
							case QueueSets.macr:
								// If the user CAN id is longer than six characters, its first two
								// characters are sent as a priority command, for example
								// "18DAF110" gives "ATCP18\r". Its reply then arrives with
								// requestCanPriority and falls through to the next queued request.
								if (OBD2Adapter.CurrentRequest == DeviceRequestType.requestModuleId)
								{
									if (AppShellModel.Instance.UserCANID.Length > 6)
									{
										sb.Clear();
										sb.Append($"ATCP{AppShellModel.Instance.UserCANID.Substring(0, 2).PadLeft(2, '0')}");
										sb.Append('\r');
										OBD2Adapter.CurrentRequest = DeviceRequestType.requestCanPriority;
										await SendRequest(sb.ToString());
										break;
									} else
									{
										OBD2Adapter.CurrentRequest = DeviceRequestType.unknown;

									}
								}
								nextCommand = OBD2Adapter.GetNextQueuedRequest(true, false);
								rawStringData.Clear();
								if (nextCommand != null)
								{
									switch (OBD2Adapter.CurrentRequest)
									{
										case DeviceRequestType.requestModuleId:
											// With headers on, the last six characters of the id
											// are appended, for example "18DAF110" gives "DAF110".
											// Shorter ids are zero-padded, so "7E0" gives
											// "0007E0".
											if (AppShellModel.Instance.UseHeader)
											{
												if (AppShellModel.Instance.UserCANID.Length > 6)
												{
													string suffix = AppShellModel.Instance.UserCANID.Substring(AppShellModel.Instance.UserCANID.Length - 6);
													await SendRequest($"{nextCommand}{suffix}\r");
												} else
												{
													string suffix = AppShellModel.Instance.UserCANID.PadLeft(6, '0');
													await SendRequest($"{nextCommand}{suffix}\r");
												}
												break;
											} else
											{
												// Without headers, the module-id step is skipped and
												// the next setup task starts, or the channel closes
												// if none is left.
												if (ActionQueue.Count > 0)
												{
													this.ActionQueue.Dequeue().Start();
													break;
												}
												CloseCommService();
											}
											break;
										// The readiness request gets "A0" appended; the effective
										// CAN id request gets the selected protocol id in hex.
										case DeviceRequestType.vehicleReadinessA1:
											await SendRequest($"{nextCommand}A0\r");
											break;
										case DeviceRequestType.requestEffectiveCANID:
											await SendRequest($"{nextCommand}{SelectedProtocol.Id:X}\r");
											break;
										default:
											await SendRequest($"{nextCommand}\r");
											break;
									}
								} else
								{
									EmptyGridMessage = string.Empty;
									rawStringData.Clear();
									if (ActionQueue.Count < 1)
									{
										CloseCommService();
									}
									else
									{
										this.ActionQueue.Dequeue().Start();
									}
								}
								break;
						}
						break;
					// Both event handlers are detached here, and UI state is reset on the main
					// thread. Haptic feedback is sent only on a close without error.
					case CommunicationEvents.ConnectionClosed:
						CancelCommTimeout();
						OBD2Adapter.OBD2AdapterEvent -= OnAdapterEvent;
						AppShellModel.Instance.CommunicationService.CommunicationEvent -= OnCommunicationEvent;
						await MainThread.InvokeOnMainThreadAsync(() =>
						{
							RunButtonText = "Start";
							IsBusy = false;
							Negotiating = false;
							IsCommunicating = false;
							IsPaused = false;
							IsLive = false;
							if (!ErrorExists)
							{
								StatusMessage = "Ready";
								SendHapticFeedback();
							}
						});
						SupportedPIDSelectionChanged(null, null);
						ActivityLEDOff();
						break;
					case CommunicationEvents.NotConnected:
						CloseCommService();
						lock (dLock)
						{
							if (!String.IsNullOrEmpty(AppShellModel.Instance.CommunicationService.DeviceName))
							{
								if (IsConnecting)
								{
									// Counts 0 to 2 pass, so up to three reconnect attempts are
									// made while connecting to a named device. Passing false keeps
									// the count across retries, and break leaves the switch so the
									// error state below is skipped.
									if (this.ConnectTimeoutCount++ < 3)
									{
										EmptyGridMessage = "Retrying...";
										StartInitDevice(false).Start();
										break;
									}
								}
							}
						}
						IsCommunicating = false;
						Negotiating = false;
						ErrorExists = true;
						IsBusy = false;
						IsPaused = false;
						RunButtonText = "Start";
						CanStartStop = false;
						StatusMessage = e.Description;
						IsLive = false;
						SupportedPIDSelectionChanged(null, null);
						if (!String.IsNullOrEmpty(e.Description))
						{
							// The grid shows the description only when no PIDs are listed;
							// otherwise only the status line changes.
							if (supportedPIDS.Count < 1)
							{
								StatusMessage = e.Description;
								EmptyGridMessage = e.Description;
							}
							else
							{
								StatusMessage = e.Description;
							}
						}
						ActivityLEDOff();
						SendHapticFeedback();
						break;
					default:
						break;
				}
			} catch (Exception)
			{}
		}
		/// <summary>
		/// Sends the request to reset the device
		/// </summary>
		/// <returns>The reset device.</returns>
		private Task ResetDevice()
		{
			// First setup stage; its replies go through the resetAdapter branch without parsing.
			return new Task(async () =>
			{
				ErrorExists = false;
				StatusMessage = "Resetting device...";
				OBD2Adapter.CreateQueue(QueueSets.resetAdapter);
				string nextCommand = OBD2Adapter.GetNextQueuedRequest();
				if (nextCommand != null)
				{
					ResetCommTimeout();
					await SendRequest(nextCommand);
				}
			});
		}
		/// <summary>
		/// Gets or sets the initialize device command.
		/// </summary>
		/// <value>The initialize device command.</value>
		public ICommand InitializeDeviceCommand => new Command(
			async () => {
				await Task.Run(() => {
					ResetCommTimeout();
					Initialize();
				});
			},
			() => !IsCommunicating);
		/// <summary>
		/// Clears the supported pids.
		/// </summary>
		private void ClearSupportedPIDS()
		{
			// Detaches selection handlers before clearing, so removed PIDs stop calling back.
			// Exceptions are swallowed.
			try
			{
				foreach (IPid pid in SupportedPIDS)
				{
					pid.PropertyChanged -= SupportedPIDSelectionChanged;
				}
				supportedPIDS.Clear();
				SelectedPIDS.Clear();
			} catch (Exception)
			{ }
		}
		/// <summary>
		/// Starts the init device.
		/// </summary>
		/// <returns>The init device.</returns>
		private Task StartInitDevice(bool resetRetries = true)
		{
			// Clears the action queue and PID list on the main thread, then queues the setup
			// stages in the order they must run. Open connects, ConnectionOpen starts the first
			// stage, and each stage's empty queue starts the next.
			return new Task(async () =>
			{
				this.IsConnecting = true;
				this.Negotiating = true;
				ErrorExists = false;
				IsCommunicating = true;
				StatusMessage = "Connecting to " + AppShellModel.Instance.CommunicationService.DeviceName;
				IsPaused = false;
				StopAll = false;
				CanStartStop = false;
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					ActionQueue.Clear();
					ClearSupportedPIDS();
				});
				ActionQueue.Enqueue(ResetDevice());
				ActionQueue.Enqueue(InitializeDevice());
				ActionQueue.Enqueue(GetProtocolID());
				ActionQueue.Enqueue(GetSupportedPIDs());
				ActionQueue.Enqueue(GetO2Locations());
				_RetryCounter = 0;
				EmptyGridMessage = string.Empty;
				// A retry from NotConnected passes false, so the reconnect count keeps climbing
				// toward its limit.
				if (resetRetries)
					ConnectTimeoutCount = 0;
				Open();
			});
		}
		/// <summary>
		/// Gets or sets the clear selections command.
		/// </summary>
		/// <value>The clear selections command.</value>
		public ICommand ClearSelectionsCommand => new Command(
			() => {
				// Each deselection raises PropertyChanged, so SupportedPIDSelectionChanged updates
				// CanStartStop and the plot flag.
				SupportedPIDS.ToList().ForEach((p) => p.IsSelected = false);

			});
		/// <summary>
		/// Gets the back command.
		/// </summary>
		/// <value>The back command.</value>
		public ICommand BackCommand => new Command(
			async () => {
				// Only asks for the page change; unlike Back, it neither closes the channel nor
				// clears the PIDs.
				if (ModelEvent != null)
				{
					IsBusy = true;
					using (ViewModelEventArgs args = new ViewModelEventArgs { EventType = ViewModelEventEventTypes.ChangePage, dataObject = "LiveHomePage" })
					{
						ModelEvent(this, args);
					}
				}
			});

		private bool negotiating;
		/// <summary>
		/// Gets a value indicating whether initialize is allowed.
		/// </summary>
		/// <value><c>true</c> if allow initialize; otherwise, <c>false</c>.</value>
		public bool CanRefreshSupportedPIDS
		{
			// Supported PIDs can be re-read only when neither negotiating nor polling live.
			get => !this.Negotiating && !IsLive;
		}
		/// <summary>
		/// Gets or sets a value indicating whether this instance is negotiating communications.
		/// </summary>
		/// <value><c>true</c> if negotiating; otherwise, <c>false</c>.</value>
		public bool Negotiating
		{
			get => negotiating;
			set
			{
				SetProperty(ref negotiating, value);
				// CanRefreshSupportedPIDS depends on Negotiating, so its binding is refreshed too.
				OnPropertyChanged(nameof(CanRefreshSupportedPIDS));
			}
		}
		/// <summary>
		/// Gets or sets the text string for the Pause button.
		/// </summary>
		/// <value>The string for the button.</value>
		public string PauseButtonText {
			get => pauseButtonText;
			set => SetProperty(ref pauseButtonText, value);
		}

		/// <summary>
		/// Pause Command to do pause then reset to live PID request
		/// </summary>
		public ICommand PauseCommand => new Command(
			async () => {
				if (IsPaused)
				{
					// Resuming sends the request at the rewound index first. Plots are reset so
					// points from before the pause are not joined to new ones.
					await this.SendLivePIDRequest();
					IsCommunicating = true;
					PauseButtonText = "Pause";
					IsPaused = false;
					if (UsePlots)
					{
						await ResetPlots();
					}
					ResetCommTimeout();
				}
				else
				{
					// Setting IsPaused stops the loop, since adapter events are ignored and live
					// replies are discarded while it is set.
					IsPaused = true;
					ActivityLEDOff();
					PauseButtonText = "Start";
					LivePIDRequestIndex = 0;
				}
			});
		/// <summary>
		/// Gets or sets the text string for the start stop button.
		/// </summary>
		/// <value>The string for the button.</value>
		public string StopButtonText
		{
			get => startStopButtonText;
			set => SetProperty(ref startStopButtonText, value);
		}
		/// <summary>
		/// Gets the run command.
		/// </summary>
		/// <value>The run command.</value>
		public ICommand StartStopCommand => new Command(
			() => { if (IsLive) Back(); else { RunButtonText = "Stop"; StartMonitors(); } }, () => CanStartStop);

		/// <summary>
		/// Queues StartListening as the only action. Open's ConnectionOpen event starts it.
		/// </summary>
		private async Task StartMonitors()
		{
			StatusMessage = "Connecting...";
			ActionQueue.Clear();
			ActionQueue.Enqueue(StartListening());
			_RetryCounter = 0;
			ConnectTimeoutCount = 0;
			Open();
			Negotiating = false;
		}
		/// <summary>
		/// Gets or sets the navigate home command.
		/// </summary>
		/// <value>The navigate home command.</value>
		public ICommand NavigateHomeCommand => new Command(async () =>
		{
			if (ModelEvent != null)
			{
				IsBusy = true;
				using (ViewModelEventArgs args = new ViewModelEventArgs { EventType = ViewModelEventEventTypes.ChangePage, dataObject = "LiveHomePage" })
				{
					ModelEvent(this, args);
				}
			}
		});
		/// <summary>
		/// Gets the supported pids13.
		/// </summary>
		/// <returns>The supported pids13.</returns>
		protected Task BeginGetO2Locations13()
		{
			// Builds a task that has not started and fills the bank 1 O2 queue; its replies are
			// parsed in the setup branch of OnCommunicationEvent.
			return new Task(async () =>
			{
				StatusMessage = "Adjusting PIDs...";
				MonitorGridTitle = "Live Data";
				LivePIDRequestIndex = 0;
				ErrorExists = false;
				ResetFields();
				IsCommunicating = true;
				IsPaused = false;
				CanStartStop = false;
				OBD2Adapter.CreateQueue(QueueSets.getO2Bank1S13);
				string nextCommand = OBD2Adapter.GetNextQueuedCommand();
				if (nextCommand != null)
				{
					ResetCommTimeout();
					await SendRequest(nextCommand);
				}
			});
		}
		/// <summary>
		/// Gets the supported pids1d.
		/// </summary>
		/// <returns>The supported pids1d.</returns>
		protected Task BeginGetO2Locations1D()
		{
			// Same as BeginGetO2Locations13, but it uses the bank 2 O2 queue.
			return new Task(async () =>
			{
				StatusMessage = "Adjusting PIDs...";
				MonitorGridTitle = "Live Data";
				LivePIDRequestIndex = 0;
				ErrorExists = false;
				ResetFields();
				IsCommunicating = true;
				IsPaused = false;
				CanStartStop = false;
				OBD2Adapter.CreateQueue(QueueSets.getO2Bank2S1D);
				string nextCommand = OBD2Adapter.GetNextQueuedCommand();
				if (nextCommand != null)
				{
					ResetCommTimeout();
					await SendRequest(nextCommand);
				}
			});
		}
		/// <summary>
		/// Starts the listening.
		/// </summary>
		protected Task StartListening()
		{
			// Bindings are refreshed before the task is built, so the view reacts at once.
			OnPropertyChanged(nameof(PlotArray));
			OnPropertyChanged(nameof(PlotData));
			OnPropertyChanged(nameof(PlotHeight));
			OnPropertyChanged(nameof(PlottablePidsSelected));

			return new Task(async () =>
			{
				StatusMessage = "Live Data...";
				MonitorGridTitle = "Live Data";
				LivePIDRequestIndex = 0;
				ResetFields();
				IsCommunicating = true;
				IsPaused = false;
				CanStartStop = false;

				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					SelectedPIDS.Clear();
					// The plot gate stays closed while SelectedPIDS, the map and the plot list are
					// rebuilt.
					plotArraySync.Reset();
					PidSelectedMap.Clear();
					PlotData.Clear();
					OnPropertyChanged(nameof(PlotArray));
					OnPropertyChanged(nameof(PlotData));
					OnPropertyChanged(nameof(PlotHeight));
					OnPropertyChanged(nameof(PlottablePidsSelected));
				});
				int plotIndex = 0;
				SupportedPIDS.Where(p => p.IsSelected).ToList().ForEach(sel =>
				{
					// PID 03 is replaced by a fresh non-plottable entry named Fuel1Status; its
					// companion entries are added later from the replies.
					if (sel.Code == 3)
					{
						PID nPid = new PID(sel.Code, "Fuel1Status", "Fuel System 1 Status", typeof(string), (i) => i, true)
						{
							CanPlot = false
						};
						MainThread.InvokeOnMainThreadAsync(() =>
						{
							SelectedPIDS.Add(nPid);
							PidSelectedMap.Add(sel.Code, nPid.Code);
						});
					} else
					{
						MainThread.InvokeOnMainThreadAsync(() =>
						{
							selectedPIDS.Add(sel);
							PidSelectedMap.Add(sel.Code, sel.Code);
						});
						// Only the first PlotArray.Length plottable selections get a plot. The
						// value axis is zoomed to the PID's range in the current unit system.
						if (plotIndex < PlotArray.Length && sel.CanPlot)
						{
							PlotArray[plotIndex].Id = sel.Code;
							PlotArray[plotIndex].Title = sel.Name;
							PlotArray[plotIndex].PlotLabel = sel.Description;
							if (UseMetric)
								PlotArray[plotIndex].Axes[1].Zoom(sel.Range.Minimum_Metric, sel.Range.Maximum_Metric);
							else
								PlotArray[plotIndex].Axes[1].Zoom(sel.Range.Minimum_English, sel.Range.Maximum_English);

							// Wait blocks until the main thread has added the plot and advanced
							// plotIndex, so the next selection sees the updated slot.
							MainThread.InvokeOnMainThreadAsync(() =>
							{
								PlotArray[plotIndex].ResetData();
								PlotData.Add(PlotArray[plotIndex]);
								plotIndex++;
							}).Wait();
						}
					}
				});
				plotArraySync.Set();
				// Switching to the normal queue set routes replies to the live-data branch of
				// OnCommunicationEvent.
				OBD2Adapter.CurrentQueueSet = QueueSets.normal;
				
				// Protocols 6 and 8 use 0x7DF, and 7 and 9 use 0x18DB33F1. Otherwise bit 3 of the
				// smallest ECU id is cleared, for example 0x7E8 becomes 0x7E0.
				switch(SystemProtocolID)
				{
					case 6:
					case 8:
						PowerTrainECUID = 0x7DF;
						break;
					case 7:
					case 9:
						PowerTrainECUID = 0x18DB33F1;
						break;
					default:
						PowerTrainECUID = OBD2Adapter.ECUList.Min(vEcu => vEcu.Id) & ~(1U << 3);
						break;
				}
				// Sends the header request; OnCommunicationEvent follows it with the module-id
				// request and then live polling.
				string nextCommand = OBD2Device.CreateRequest(OBD2Device.ServiceModes[0], DeviceRequestType.requestCanHeader, true, "");
				OBD2Adapter.CurrentRequest = DeviceRequestType.requestCanHeader;
				await SendRequest(nextCommand);
			});
		}
		/// <summary>
		/// Gets or sets the power train ECU identifier.
		/// </summary>
		public uint PowerTrainECUID { get; set; }
		/// <summary>
		/// Gets the O2 sensor locations and drops PIDs which are not shown.
		/// </summary>
		/// <returns>The O2 locations task.</returns>
		protected Task GetO2Locations()
		{
			return new Task(async () =>
			{
				StatusMessage = "Reading PIDs, O2 sensors...";
				MonitorGridTitle = "Live Data";
				LivePIDRequestIndex = 0;
				ErrorExists = false;
				ResetFields();
				IsCommunicating = true;
				IsPaused = false;
				CanStartStop = false;
				await MainThread.InvokeOnMainThreadAsync(SelectedPIDS.Clear);
				// Waits up to five seconds for the ECU list. On a timeout, or when PID 0x13 is
				// supported, the bank 1 queue is used; otherwise 0x1D selects bank 2.
				if (!SupportedPidsLoaded.WaitOne(5000))
				{
					OBD2Adapter.CreateQueue(QueueSets.getO2Bank1S13);
				} else if (supportedPIDS.Any(p => p.Code == 0x13))
				{
					OBD2Adapter.CreateQueue(QueueSets.getO2Bank1S13);
				} else if (supportedPIDS.Any(p => p.Code == 0x1D))
				{
					OBD2Adapter.CreateQueue(QueueSets.getO2Bank2S1D);
				}
				// PIDs that are not visible or not supportable are removed on the main thread,
				// since SupportedPIDS is bound to the view.
				List<PID> allPids = SupportedPIDS.ToList().ConvertAll(p => (PID)p);
				IEnumerable<PID> tmpList = allPids.Where(p => !p.IsVisible || !p.IsSupportable);
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					tmpList.ToList().ForEach(p => SupportedPIDS.Remove(p));
				});
				string nextCommand = OBD2Adapter.GetNextQueuedCommand();
				if (nextCommand != null)
				{
					ResetCommTimeout();
					await SendRequest(nextCommand);
				}
			});
		}
		/// <summary>
		/// Gets the protocol id.
		/// </summary>
		/// <returns>The protocol id.</returns>
		protected Task GetProtocolID()
		{
			// Reads the system protocol; the parsed reply sets SystemProtocolID through the
			// PropertyChanged adapter event.
			return new Task(async () =>
			{
				StatusMessage = "Reading System Protocol...";
				LivePIDRequestIndex = 0;
				ErrorExists = false;
				ResetFields();
				IsCommunicating = true;
				IsPaused = false;
				CanStartStop = false;
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					SelectedPIDS.Clear();
				});
				OBD2Adapter.CreateQueue(QueueSets.getSystemProtocol);
				string nextCommand = OBD2Adapter.GetNextQueuedCommand();
				if (nextCommand != null)
				{
					ResetCommTimeout();
					await SendRequest(nextCommand);
				}
			});
		}
		/// <summary>
		/// Gets the supported pids.
		/// </summary>
		/// <returns>The supported pids.</returns>
		protected Task GetSupportedPIDs()
		{
			return new Task(async () =>
			{
				StatusMessage = "Reading PIDs...";
				ResetFields();
				ErrorExists = false;
				IsCommunicating = true;
				IsPaused = false;
				CanStartStop = false;
				OBD2Adapter.CreateQueue(QueueSets.getSuportedPIDS);
				string nextCommand = OBD2Adapter.GetNextQueuedCommand();
				if (nextCommand != null)
				{
					ResetCommTimeout();
					// Resetting here makes GetO2Locations wait for this run's ECU list instead of
					// a previous one.
					SupportedPidsLoaded.Reset();
					await SendRequest(nextCommand);
				}
			});
		}
		/// <summary>
		/// Runs the macr queue; its replies go through the CAN header and suffix handling in the
		/// getDeviceIdentifier/macr branch.
		/// </summary>
		protected Task InitializeDevice()
		{
			return new Task(async () =>
			{
				ErrorExists = false;
				StatusMessage = "Initializing...";
				ResetFields();
				IsCommunicating = true;
				IsPaused = false;
				CanStartStop = false;

				OBD2Adapter.CreateQueue(QueueSets.macr);
				string nextCommand = OBD2Adapter.GetNextQueuedRequest();
				if (nextCommand != null)
				{
					ResetCommTimeout();
					await SendRequest(nextCommand);
				}
			});
		}
		/// <summary>
		/// Resets the fields.
		/// </summary>
		private void ResetFields()
		{
			// Clears the VIN to a placeholder of zeros before each stage.
			VIN = "00000000000000000000";
		}

		/// <summary>
		/// Gets or sets the text string for the stream button.
		/// </summary>
		/// <value>The string for the button.</value>
		public string RunButtonText
		{
			get => runButtonText;
			set => SetProperty(ref runButtonText, value);
		}
		/// <summary>
		/// Gets or sets the text string for the communications channel (Bluetooth vs Wifi vs USB).
		/// </summary>
		/// <value>The string for the communication channel.</value>
		public string CommunicationChannel
		{
			get => communicationChannel;
			set => SetProperty(ref communicationChannel, value);
		}
		/// <summary>
		/// Gets or sets a value indicating whether this instance can start.
		/// </summary>
		/// <value><c>true</c> if this instance can start; otherwise, <c>false</c>.</value>
		public bool CanStartStop
		{
			get => canStartStop;
			set
			{
				SetProperty(ref canStartStop, value);
				// PlottablePidsSelected depends on canStartStop, so its binding is refreshed as
				// well.
				OnPropertyChanged(nameof(PlottablePidsSelected));
			}
		}
		protected override void AdClosed(object sender, EventArgs e)
		{
			base.AdClosed(sender, e);
			// Re-enables start/stop after the ad closes.
			this.CanStartStop = true;
		}
    }
}
