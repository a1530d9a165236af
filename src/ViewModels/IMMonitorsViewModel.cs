/*
 * Drives an I/M readiness screen through an ELM327-style OBD-II adapter. A user command queues a
 * device-initialization task and opens the channel, and the Connected event starts that task. Each
 * reply is buffered until the adapter's prompt byte arrives. OnCommunicationEvent then advances by
 * the adapter's current queue set: first the Initialize queue, then a Mode 06 queue (since DTCs
 * cleared, or drive cycle) that is rebuilt whenever it runs out, so results keep refreshing until
 * stopped. Parsed results come back through OnAdapterEvent, which reconciles ReadinessMonitors on
 * the main thread. Timeouts, connect errors, dongle messages and exceptions each end in a retry or
 * in a reset of the run button.
 */
using OS.OBDII.Interfaces;
using OS.OBDII.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Text;
using OS.OBDII.Communication;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace OS.OBDII.ViewModels
{
   /// <summary>
   /// Shares state with the base CommViewModel: ActionQueue holds cold tasks that are started one
   /// at a time from the event handler, and _RetryCounter and ConnectTimeoutCount count consecutive
   /// timeouts and failed connects across calls.
   /// </summary>
   public class IMMonitorsViewModel : CommViewModel, IViewModel
   {
      #region Fields

      private bool iMTestsComplete;
      private int dtcCount;
      /// <summary>
      /// When true, the next complete reply clears the adapter queue and closes the channel instead
      /// of sending anything further.
      /// </summary>
      private bool StopAll;
      private ObservableCollection<ReadinessMonitor> readinessMonitors;
      private CollectionView SelectedReadinessMonitors;
      private bool isDriveCycle;
      private bool showOnlyNotReady;
      private bool canSend;
      private bool canStop;

      /// <summary>
      /// Accumulates reply fragments across DataIn events until the prompt byte ends a reply; every
      /// branch that consumes a reply clears it.
      /// </summary>
      protected StringBuilder rawStringData = new StringBuilder();

      private string vin = string.Empty;
      /// <summary>
      /// Its MonitorTestList is consulted alongside the grid by the sibling check in
      /// OnAdapterEvent.
      /// </summary>
      private Readiness tempReadinessObject = new Readiness();
      /// <summary>
      /// Scratch list rebuilt on every adapter event; codes still in it after the merge are deleted
      /// from the grid.
      /// </summary>
      private List<int> CodesToRemove = new List<int>();
      /// <summary>
      /// Reused to build the ATCP priority command during initialization.
      /// </summary>
      private StringBuilder sb = new StringBuilder();
      private string monitorGridTitle = "Since DTCs Cleared";
      private string communicationChannel = "<None>";
      /// <summary>
      /// Start/stop is enabled from the outset; InitializeDevice disables it while the init queue
      /// runs.
      /// </summary>
      private bool canStartStop = true;
      private string runButtonText = "Go";

      #endregion Fields

      #region Events

      /// <summary>
      /// Raised by NavigateHomeCommand to ask the page to navigate; the command does nothing when
      /// no handler is attached.
      /// </summary>
      public event ViewModelEvent ModelEvent;
      public event RequestPopup NeedYesNoPopup;

      #endregion Events

      #region Constructors

      public IMMonitorsViewModel(IOBDIICommonUI appShell) : base(appShell)
      {
         // The base constructor has already received this argument, so this check reports the
         // failure in this view model's own terms.
         if (appShell == null) { throw new NullReferenceException("IMMonitorsViewModel..ctor - appShell cannot be null"); }

         Title = "I/M Readiness";

         ResetFields();
         SelectedReadinessMonitors = new CollectionView { ItemsSource = ReadinessMonitors };
         // Assigned through the property so SetProperty raises a change notification for bound
         // views.
         ReadinessMonitors = new ObservableCollection<ReadinessMonitor>();
      } // End of Constructor

      #endregion Constructors

      /// <summary>
      /// Each instance of this view model owns its own adapter, whose queue sets and current
      /// request drive the state machine below.
      /// </summary>
      protected override OBD2DeviceAdapter OBD2Adapter { get; } = new OBD2DeviceAdapter(null);

      #region Event handlers

      protected override void OnCommTimeout(object sender)
      {
         base.OnCommTimeout(sender);

         ActivityLEDOff();

         // Post-increment: the check sees the old value, so retries happen for counter values 0
         // through 4 and the sixth timeout in a row takes the failure branch (a complete reply
         // resets the count).
         if (_RetryCounter++ < 5)
         {
            // Rearms the communication timeout before any resend, so another lost reply is counted
            // again.
            ResetCommTimeout(false);
            if (AppShellModel.Instance.CommunicationService.IsConnected)
            {
               // Only the Mode 06 queue sets resend; a timeout during Initialize or Monitor just
               // rearms the timer and uses up a retry.
               switch (OBD2Adapter.CurrentQueueSet)
               {
                  default: break;
                  case QueueSets.Mode06_DTCsClear:
                  case QueueSets.Mode06_DriveCycle:
                     // Sent on a pool thread so the timeout callback returns without awaiting the
                     // write; with no last command, an empty string is sent.
                     Task.Factory.StartNew(() => SendRequest(_LastSentCommand ?? ""));
                     break;
               }
            }
         }
         else
         {
            // Giving up resets the counter for the next session, empties the grid and leaves the
            // run button ready to start again.
            _RetryCounter = 0;
            ErrorExists = true;
            // Not awaited; the grid is cleared on the UI thread after this handler has moved on.
            MainThread.InvokeOnMainThreadAsync(ReadinessMonitors.Clear);
            CloseCommService();
            RunButtonText = "Start";
            CancelCommTimeout();
            CanStartStop = true;

            EmptyGridMessage = StatusMessage = "No Response From Vehicle";
         }
      }

      protected override void OnAdapterEvent(object sender, OBD2AdapterEventArgs e)
      {
         // All grid work is marshalled to the main thread because ReadinessMonitors is bound to
         // the UI; the lambda runs after this handler returns.
         MainThread.InvokeOnMainThreadAsync(() =>
         {
            // Removes the first shown monitor with the given code; a code with no match removes
            // nothing.
            Action<int> DeleteCode = code =>
               ReadinessMonitors.Remove(ReadinessMonitors.Where(rm => rm.Code == code)
                  .FirstOrDefault());

            // DTC count updates travel on the same event as results, so they are applied before
            // the null-results return.
            if (e.EventType == OBD2AdapterEventTypes.PropertyChanged && e.propertyName == nameof(DTCCount)) { DTCCount = (int)e.dataObject; }

            // Events without Mode 06 results leave the grid untouched.
            if (e.mode06Results == null) { return; }

            // Starts by assuming every shown code is stale; e.g. grid codes [1, 2, 3] with results
            // for 1 and 3 that are kept leaves [2], so 2 is deleted below.
            CodesToRemove = ReadinessMonitors.ToList().ConvertAll(mon => mon.Code);

            foreach (var newTest in e.mode06Results)
            {
               // Matching is by Code only; a monitor already shown keeps its existing object, and
               // the new result is used only to decide whether it stays.
               var shownTest = ReadinessMonitors.Where(oldTest => oldTest.Code == newTest.Code).FirstOrDefault();

               if (shownTest == null)
               {
                  // In not-ready mode, only incomplete tests are added; a completed new test is
                  // never shown.
                  if (ShowOnlyNotReady)
                  {
                     if (!newTest.IsCompleted)
                     {
                        ReadinessMonitors.Add(newTest);
                        CodesToRemove.Remove(newTest.Code);
                     }
                  }
                  else // Add Complete and In Complete tests to the grid
                  {
                     // A test is hidden while another incomplete monitor names it as its
                     // SiblingCode. For example, if shown monitor A has SiblingCode 7 and is not
                     // complete, a new test with Code 7 is not added.
                     if (!ReadinessMonitors.Any((mt) => mt.SiblingCode == newTest.Code && !mt.IsCompleted) &&
                         !tempReadinessObject.MonitorTestList.Any((mt) => mt.SiblingCode == newTest.Code && !mt.IsCompleted))
                     {
                        ReadinessMonitors.Add(newTest);
                        CodesToRemove.Remove(newTest.Code);
                     }
                  }
               }
               else
               {
                  // For a test already shown, leaving its code in CodesToRemove deletes it. So in
                  // not-ready mode, a test that has now completed disappears from the grid.
                  if (ShowOnlyNotReady)
                  {
                     if (!newTest.IsCompleted) { CodesToRemove.Remove(newTest.Code); }
                  }
                  else // Add Complete and In Complete tests to the grid
                  {
                     // The same sibling rule removes an already shown test once an incomplete
                     // monitor names it as its sibling.
                     if (!ReadinessMonitors.Any((mt) => mt.SiblingCode == newTest.Code && !mt.IsCompleted))
                     { CodesToRemove.Remove(newTest.Code); }
                  }
               }
            }

            // Deletion runs after the loop so the collection is not changed while results are
            // still being compared against it.
            foreach (var code in CodesToRemove) { DeleteCode(code); }
         });
      }

      /// <summary>
      /// Single handler for all channel events; it advances the state machine Initialize -&gt; Mode
      /// 06 queue, and Monitor for reset actions. An exception ends the session and shows its
      /// message.
      /// </summary>
      protected async override Task OnCommunicationEvent(object sender, ChannelEventArgs e)
      {
         // Any exception from a branch below lands in the catch, which marks an error and closes
         // the channel.
         try
         {
            switch (e.Event)
            {
               case CommunicationEvents.Connected:

                  IsCommunicating = CanStop = true;
                  CanSend = true;

                  StatusMessage = "Connected...";
                  EmptyGridMessage = "Getting Data...";

                  // The queued item is normally the InitializeDevice task queued before Open;
                  // starting it sends the first init command.
                  if (ActionQueue.Count > 0)
                  {
                     // There should be work in the queue for an initialization device command.
                     ActionQueue.Dequeue().Start();
                  }
                  else
                  {
                     CancelCommTimeout();

                     RunButtonText = "Go";
                  }

                  break;
               case CommunicationEvents.Disconnected:

                  // Detaches both handlers, so a later session must subscribe them again before
                  // further events reach this view model.
                  OBD2Adapter.OBD2AdapterEvent -= OnAdapterEvent;
                  AppShellModel.Instance.CommunicationService.CommunicationEvent -= OnCommunicationEvent;

                  CancelCommTimeout();

                  RunButtonText = "Go";

                  IsBusy = false;
                  IsCommunicating = false;
                  CanStop = false;
                  CanStartStop = true;
                  CanSend = false;

                  // After an error, the grid is emptied and a haptic pulse is sent; a normal close
                  // only reports Stopped.
                  if (ErrorExists)
                  {
                     await MainThread.InvokeOnMainThreadAsync(ReadinessMonitors.Clear);

                     SendHapticFeedback();
                  }
                  else
                  {
                     StatusMessage = "Stopped";
                  }

                  ActivityLEDOff();

                  break;
               case CommunicationEvents.Error:

                  CloseCommService();

                  lock (dLock)
                  {
                     // Retries only while a device is named and a connect is in progress.
                     // Post-increment means counts 0, 1 and 2 retry, and the fourth error in a row
                     // falls through to the failure path.
                     if (!string.IsNullOrEmpty(AppShellModel.Instance.CommunicationService.DeviceName) && IsConnecting)
                     {
                        if (ConnectTimeoutCount++ < 3)
                        {
                           EmptyGridMessage = "Retrying...";
                           // Passes false so ConnectTimeoutCount keeps its count across retries
                           // instead of starting over.
                           StartMonitors(false).Start();
                           // Leaves the switch, skipping the failure path below while the retry
                           // runs.
                           break;
                        }
                     }
                  }

                  ActivityLEDOff();
                  ErrorExists = true;
                  await MainThread.InvokeOnMainThreadAsync(ReadinessMonitors.Clear);

                  RunButtonText = "Start";
                  CanStop = false;
                  CanStartStop = true;
                  CanSend = false;

                  if (!string.IsNullOrEmpty(e.Description))
                  {
                     StatusMessage = e.Description;
                     EmptyGridMessage = e.Description;
                  }

                  SendHapticFeedback();

                  break;
               case CommunicationEvents.DataIn:
               case CommunicationEvents.DataReceived:
                  string? sendCommand;

                  // Bytes are decoded as UTF-8 text and appended, since one reply may arrive over
                  // several events.
                  rawStringData.Append(Encoding.UTF8.GetString(e.data));
                  ActivityLEDOff();
                  // Only a chunk that ends with the prompt byte completes a reply; earlier chunks
                  // just accumulate.
                  if (e.data[e.data.Length - 1] == OBD2Device.PROMPT)
                  {
                     // Check for Dongle messages.
                     if (OBD2Device.CheckForDongleMessages(rawStringData.ToString(), out string errMessage, true))
                     {
                        // A dongle message ends the session: the grid is cleared, the buffer
                        // dropped and the channel closed.
                        ErrorExists = true;
                        StatusMessage = EmptyGridMessage = errMessage;
                        await MainThread.InvokeOnMainThreadAsync(ReadinessMonitors.Clear);

                        rawStringData.Clear();

                        CloseCommService();

                        RunButtonText = "Start";

                        break;
                     }

                     // A complete reply cancels the timeout and resets the retry count, so only
                     // consecutive timeouts count toward giving up.
                     CancelCommTimeout();
                     _RetryCounter = 0;

                     if (StopAll)
                     {
                        OBD2Adapter.ClearQueue();
                        IsCommunicating = CanStop = false;
                        CanStartStop = true;
                        IsBusy = false;

                        AppShellModel.Instance.CommunicationService?.Close();
                        EmptyGridMessage = StatusMessage = "Communication Stopped";

                        break;
                     }

                     switch (OBD2Adapter.CurrentQueueSet)
                     {
                        case QueueSets.Mode06_DTCsClear: // Is Connected and actively sending commands to the device
                        case QueueSets.Mode06_DriveCycle:
                           // Parsed results reach the grid through OnAdapterEvent rather than
                           // through a return value.
                           OBD2Adapter.ParseResponse(rawStringData.ToString());

                           // Check to see if the adapter was turned off while running queued commands.
                           if (rawStringData.ToString().Length < 1)
                           {
                              OBD2Adapter.ClearQueue();
                              IsCommunicating = CanStop = false;
                              CanStartStop = true;
                              IsBusy = false;
                           }

                           rawStringData.Clear();

                           // Sends the next Mode 06 request; each reply triggers the next send, so
                           // the queue drains one request per prompt.
                           if ((sendCommand = OBD2Adapter.GetNextQueuedRequest(true, true)) != null)
                           {
                              await SendRequest(sendCommand);
                           }
                           else
                           {
                              // When the queue runs dry and the session is still active, the queue
                              // is rebuilt for the current mode, so the readings refresh
                              // continuously until stopped.
                              if (IsCommunicating)
                              {
                                 // Reset on every rebuild of the queue.
                                 IMTestsComplete = false;

                                 rawStringData.Clear();

                                 if (IsDriveCycle)
                                 {
                                    MonitorGridTitle = "Drive Cycle Tests";
                                    OBD2Adapter.CreateQueue(QueueSets.Mode06_DriveCycle);
                                 }
                                 else
                                 {
                                    MonitorGridTitle = "Since DTCs Cleared";
                                    OBD2Adapter.CreateQueue(QueueSets.Mode06_DTCsClear);
                                 }

                                 sendCommand = OBD2Adapter.GetNextQueuedRequest(true, true);

                                 if (sendCommand != null)
                                 {
                                    // Re-enables stopping once the looped queue is underway.
                                    CanStartStop = true;
                                    CanStop = true;
                                    await SendRequest(sendCommand);
                                 }
                              }
                              else
                              {
                                 // If communication has already ended, the channel is closed on
                                 // the UI thread and the button is reset.
                                 await MainThread.InvokeOnMainThreadAsync(() =>
                                 {
                                    CloseCommService();
                                    RunButtonText = "Start";
                                 });
                              }
                           }

                           break;
                        case QueueSets.Monitor: // Is Connected and actively sending commands to the device

                           // The Monitor set is drained one request per reply, with no parsing of
                           // the replies here.
                           sendCommand = OBD2Adapter.GetNextQueuedRequest(true, true);

                           if (sendCommand != null)
                           {
                              rawStringData.Clear();

                              await SendRequest(sendCommand);
                           }
                           else
                           {
                              rawStringData.Clear();

                              // Check stack of actions to perform. Typically these are for connecting after auto protocol search.
                              if (ActionQueue.Count < 1)
                              {
                                 CloseCommService();
                                 RunButtonText = "Start";
                              }
                              else
                              {
                                 ActionQueue.Dequeue().Start();
                              }
                           }

                           break;
                        case QueueSets.Initialize:

                           // With a CAN ID longer than six characters, its first two characters
                           // become the ATCP priority. For example, 18DAF110 sends ATCP18, and its
                           // last six characters later form the header.
                           if (OBD2Adapter.CurrentRequest == DeviceRequestType.RequestDefaultData &&
                               AppShellModel.Instance.UserCANID.Length > 6)
                           {
                              // Set CAN priority.
                              sb.Clear();
                              sb.Append($"ATCP{AppShellModel.Instance.UserCANID.Substring(0, 2).PadLeft(2, '0')}");
                              sb.Append('\r');

                              await SendRequest(sb.ToString());

                              // Clearing the current request means the reply to ATCP skips this
                              // block and continues with the init queue.
                              OBD2Adapter.CurrentRequest = DeviceRequestType.None;

                              break;
                           }

                           // Note the second argument differs from the other calls; the Initialize
                           // branch inspects CurrentRequest after fetching.
                           sendCommand = OBD2Adapter.GetNextQueuedRequest(true, false);

                           rawStringData.Clear();

                           if (sendCommand != null)
                           {
                              switch (OBD2Adapter.CurrentRequest)
                              {
                                 case DeviceRequestType.SetProtocol:
                                    // Appends the selected protocol's Id in hexadecimal, e.g. Id
                                    // 10 gives A.
                                    await SendRequest($"{sendCommand}{SelectedProtocol.Id:X}\r");
                                    break;
                                 case DeviceRequestType.RequestDefaultData:
                                    if (AppShellModel.Instance.UseHeader)
                                    {
                                       // Set CAN header.
                                       if (AppShellModel.Instance.UserCANID.Length > 6)
                                       {
                                          // Takes the last six characters, e.g. 18DAF110 yields
                                          // DAF110.
                                          string canId = AppShellModel.Instance.UserCANID[^6..];

                                          await SendRequest($"{sendCommand}{canId}\r");
                                       }
                                       else
                                       {
                                          // Shorter IDs are left-padded to six characters, e.g.
                                          // 7E0 becomes 0007E0.
                                          string canId = AppShellModel.Instance.UserCANID.PadLeft(6, '0');

                                          await SendRequest($"{sendCommand}{canId}\r");
                                       }
                                    }
                                    else
                                    {
                                       // Without a header, the rest of the init queue is skipped
                                       // and the Mode 06 queue is built straight away.
                                       EmptyGridMessage = "Establishing Link...";

                                       rawStringData.Clear();

                                       if (IsDriveCycle)
                                       {
                                          MonitorGridTitle = "Drive Cycle Tests";
                                          OBD2Adapter.CreateQueue(QueueSets.Mode06_DriveCycle);
                                       }
                                       else
                                       {
                                          MonitorGridTitle = "Since DTCs Cleared";
                                          OBD2Adapter.CreateQueue(QueueSets.Mode06_DTCsClear);
                                       }

                                       OBD2Adapter.CurrentRequest = DeviceRequestType.ResetELM;

                                       // The reply to this reset arrives while a Mode 06 set is
                                       // current, so it flows into the Mode 06 branch, which sends
                                       // the first query.
                                       await SendRequest($"{OBD2Device.ELM327CommandDictionary[DeviceRequestType.ResetELM].Code}\r");
                                    }
                                    break;
                                 case DeviceRequestType.SetTimeout:
                                    // SetTimeout always carries the fixed argument 80.
                                    await SendRequest($"{sendCommand}80\r");
                                    break;
                                 default:
                                    await SendRequest($"{sendCommand}\r");
                                    break;
                              }
                           }
                           else
                           {
                              // Init queue exhausted: the link is treated as established and the
                              // Mode 06 queue is built.
                              StatusMessage = EmptyGridMessage = "Establishing Link...";

                              // Only a protocol query reply needs parsing; replies to other init
                              // commands are discarded.
                              if (OBD2Adapter.CurrentRequest == DeviceRequestType.Protocol)
                              {
                                 OBD2Adapter.ParseResponse(rawStringData.ToString());
                              }

                              EmptyGridMessage = "Establishing Link...";

                              rawStringData.Clear();

                              if (IsDriveCycle)
                              {
                                 MonitorGridTitle = "Drive Cycle Tests";
                                 OBD2Adapter.CreateQueue(QueueSets.Mode06_DriveCycle);
                              }
                              else
                              {
                                 MonitorGridTitle = "Since DTCs Cleared";
                                 OBD2Adapter.CreateQueue(QueueSets.Mode06_DTCsClear);
                              }

                              OBD2Adapter.CurrentRequest = DeviceRequestType.ResetELM;

                              // As above, the reply to this reset is handled by the Mode 06
                              // branch, which starts the queries.
                              await SendRequest($"{OBD2Device.ELM327CommandDictionary[DeviceRequestType.ResetELM].Code}\r");
                           }
                           break;
                        default: break;
                     }
                  }
                  break;
               default: break;
            }
         }
         catch (Exception ex)
         {
            // The exception message is shown in both the status line and the empty grid.
            ErrorExists = true;
            StatusMessage = EmptyGridMessage = ex.Message;
            CloseCommService();
            RunButtonText = "Start";
         }
      } // End of method OnCommunicationEvent

      /// <summary>
      /// Returns a cold task; the caller must Start it. It loads the Monitor queue and sends its
      /// first request, and replies then drain through the Monitor branch.
      /// </summary>
      private Task ResetDevice()
      {
         return new Task(async () =>
         {
            IsCommunicating = true;

            StatusMessage = EmptyGridMessage = "Resetting device...";

            OBD2Adapter.CreateQueue(QueueSets.Monitor);

            string? request = OBD2Adapter.GetNextQueuedRequest(true, true);
            if (request != null)
            {
               ResetCommTimeout(true);

               await SendRequest(request);
            }
         });
      }

      /// <summary>
      /// Initializes the interfaces and communication.
      /// </summary>
      public ICommand InitializeDeviceCommand => new Command(
            async () =>
            {
               // Clears any earlier error so the Disconnected handler reports Stopped rather than
               // clearing the grid.
               ErrorExists = false;
               IsCommunicating = true;

               // Stopping communication from the startup page needs to be able to stop this thread.
               await Task.Run(() =>
               {
                  // Only queued here; the Connected event dequeues and starts it once the channel
                  // is open.
                  ActionQueue.Enqueue(InitializeDevice());

                  _RetryCounter = 0;
                  ConnectTimeoutCount = 0;

                  // Runs inside Task.Run so the command's UI thread is not held while the channel
                  // opens.
                  Open();
               });
            },
            () => { return IsCommunicating == false; });

      /// <summary>
      /// Returns a cold task started from ActionQueue. It disables the controls, loads the
      /// Initialize queue and sends its first request with the timeout armed, and later init steps
      /// follow in OnCommunicationEvent.
      /// </summary>
      protected Task InitializeDevice()
      {
         return new Task(async () =>
         {
            StatusMessage = EmptyGridMessage = "Initializing...";

            // Clear posts its work to the main thread without waiting, so the grid may be emptied
            // after the first request goes out.
            Clear();

            IsCommunicating = true;
            CanStop = false;
            CanStartStop = false;
            CanSend = false;

            OBD2Adapter.CreateQueue(QueueSets.Initialize);
            string? request = OBD2Adapter.GetNextQueuedRequest(true, true);

            if (request != null)
            {
               ResetCommTimeout(true);

               await SendRequest(request);
            }
         });
      } // End of method InitializeDevice

      #endregion Event handlers

      #region Commands and command methods

      /// <summary>
      /// Stops communication before raising the navigation event, so no session outlives the page.
      /// </summary>
      public ICommand NavigateHomeCommand => new Command(async () =>
      {
         if (ModelEvent != null)
         {
            Stop();

            IsBusy = true;

            // The event args are disposed once the handlers return, so handlers should not keep
            // them.
            using (ViewModelEventArgs e = new ViewModelEventArgs())
            {
               e.EventType = ViewModelEventEventTypes.Navigate;
               e.dataObject = "HomePage";
               ModelEvent(this, e);
            }
         }
      });

      /// <summary>
      /// Resets the view to idle after closing the channel; nothing here waits for the Disconnected
      /// event.
      /// </summary>
      public void Stop()
      {
         RunButtonText = "Start";

         // Close communication channel.
         CloseCommService();

         // An empty message leaves the grid without placeholder text.
         EmptyGridMessage = string.Empty; // Blanks the display grid

         DataIsTransmitting = false;

         IsCommunicating = false;
         RunButtonText = "Start";
         CanStop = false;
         CanStartStop = true;
         CanSend = false;

         ActivityLEDOff();
      }

      /// <summary>
      /// Initializes the view model after the device has completed its init sequence.
      /// </summary>
      public virtual new void Start()
      {
         // Called after the device's init sequence; it leaves the view idle with start enabled and
         // any error cleared.
         EmptyGridMessage = string.Empty; // Blanks the display grid

         DataIsTransmitting = false;

         IsCommunicating = false;
         CanStartStop = false;
         CanStartStop = true;
         ErrorExists = false;

         // The preference key acts as a one-shot flag: it is removed and then the grid is
         // reinitialized once.
         if (Preferences.ContainsKey("UserPIDSViewModel_discover_pids"))
         {
            Preferences.Remove("UserPIDSViewModel_discover_pids");
            Initialize();
         }

         IsBusy = false; // Show view model as no longer updating
      }

      /// <summary>
      /// Initialize the message grid.
      /// </summary>
      public void Initialize()
      {
         // Resets the button and status text, then empties the grid through Clear.
         RunButtonText = "Start";
         StatusMessage = string.Empty;
         Clear();
      } // End of method Initialize

      /// <summary>
      /// Clear the message view.
      /// </summary>
      public void Clear()
      {
         // Fire-and-forget on the main thread; callers continue before the grid and VIN are reset.
         MainThread.InvokeOnMainThreadAsync(() =>
         {
            ReadinessMonitors.Clear();
            ResetFields();
         });
      } // End of method Clear

      private void ResetFields()
      {
         // Goes through the VIN property so bound views are notified.
         VIN = "00000000000000000000";
      } // End of method ResetFields

      #endregion Commands and command methods

      #region properties

      /// <summary>
      /// Set to false each time the Mode 06 queue is rebuilt.
      /// </summary>
      public bool IMTestsComplete
      {
         get => iMTestsComplete;
         set => SetProperty(ref iMTestsComplete, value);
      }

      /// <summary>
      /// Gets or sets the vin.
      /// </summary>
      /// <value>The vin.</value>
      public string VIN
      {
         get => vin;
         set => SetProperty(ref vin, value);
      }

      /// <summary>
      /// Gets or sets the trouble code count.
      /// </summary>
      /// <value>The trouble code count.</value>
      public int DTCCount
      {
         get => dtcCount;
         set => SetProperty(ref dtcCount, value);
      }

      /// <summary>
      /// Changing the mode also raises a DTCCount change so views bound to the count refresh with
      /// it; the new mode applies the next time the queue is built.
      /// </summary>
      public bool IsDriveCycle
      {
         get => isDriveCycle;
         set
         {
            SetProperty(ref isDriveCycle, value);
            OnPropertyChanged(nameof(DTCCount));
         }
      }

      public string MonitorGridTitle
      {
         get => monitorGridTitle;
         set => SetProperty(ref monitorGridTitle, value);
      }

      /// <summary>
      /// Read on every adapter event, so toggling it takes effect with the next batch of results.
      /// </summary>
      public bool ShowOnlyNotReady
      {
         get => showOnlyNotReady;
         set => SetProperty(ref showOnlyNotReady, value);
      }

      /// <summary>
      /// Replacing the collection raises a change notification; ordinary adds and removes are
      /// reported by the collection itself.
      /// </summary>
      public ObservableCollection<ReadinessMonitor> ReadinessMonitors
      {
         get => readinessMonitors;
         set { SetProperty(ref readinessMonitors, value); }
      }

      public string CommunicationChannel
      {
         get => communicationChannel;
         set => SetProperty(ref communicationChannel, value);
      }

      public bool CanSend
      {
         get => canSend;
         set => SetProperty(ref canSend, value);
      }

      public bool CanStop
      {
         get => canStop;
         set => SetProperty(ref canStop, value);
      }

      /// <summary>
      /// Also gates StartStopCommand's CanExecute.
      /// </summary>
      public bool CanStartStop
      {
         get => canStartStop;
         set
         {
            SetProperty(ref canStartStop, value);
            OnPropertyChanged(nameof(CanStartStop));
         }
      }

      public string RunButtonText
      {
         get => runButtonText;
         set => SetProperty(ref runButtonText, value);
      }

      /// <summary>
      /// A new Command is created on each read of this property. It toggles between starting a
      /// monitor session and closing the channel, depending on IsCommunicating.
      /// </summary>
      public ICommand StartStopCommand => new Command(
         () =>
         {
            // The Stop label is set before the session task starts, because connecting takes time.
            if (!IsCommunicating) { RunButtonText = "Stop"; StartMonitors().Start(); return; }
            CloseCommService();
            RunButtonText = "Start";
         },
         () => { return CanStartStop == true; });

      #endregion properties

      #region Private methods

      /// <summary>
      /// Returns a cold task that queues a fresh InitializeDevice and opens the channel. The Error
      /// handler passes false so its connect retries keep counting toward the limit of three.
      /// </summary>
      private Task StartMonitors(bool resetRetries = true)
      {
         return new Task(() =>
         {
            EmptyGridMessage = StatusMessage = $"Connecting to {AppShellModel.Instance.CommunicationService.DeviceName}";

            // Dropping earlier queued actions ensures only this session's init task runs on
            // Connected.
            ActionQueue.Clear();
            ActionQueue.Enqueue(InitializeDevice());

            _RetryCounter = 0;

            // Timeout retries always restart, but connect retries reset only on a user-initiated
            // start.
            if (resetRetries) { ConnectTimeoutCount = 0; }

            Open();
         });
      } // End of method StartMonitors

      #endregion Private methods

      #region Overrides

      /// <summary>
      /// Re-enables the start/stop control once the ad has closed.
      /// </summary>
      protected override void AdClosed(object sender, EventArgs e)
      {
         base.AdClosed(sender, e);
         CanStartStop = true;
      }

      #endregion Overrides
   } // End of view model
} // End of namespace
