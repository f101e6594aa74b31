/*
 * Hosts the request overview window on its own STA thread, which runs its own dispatcher, apart
 * from the thread that calls in. Show either starts that thread on first use or repeats the owner
 * setup on the existing window. It then waits and queues Show and Activate on the window's
 * dispatcher. Refresh, SelectSubscription and the two queue-count methods gather their data on the
 * caller's thread and queue the window update with BeginInvoke. While no window exists, those
 * calls do nothing. Dispose queues closing the window and shutting down its dispatcher, which lets
 * the window thread finish.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using JalnoTix.Interfaces;

namespace VelreVia.Requests
{
	public class RequestOverview : IRequestOverivew, IDisposable
	{
		private readonly IJalnoTix _jalnoTix;
		private readonly ITortatiaTracer _tortatiaTracer;
		private readonly IRequestMap _requestMap;
		private Thread _showRequestWindowThread;
		/// <summary>
		/// Assigned on the window thread, not on the thread calling Show, so it stays null until
		/// that thread has run its first lines; the null checks below rely on this.
		/// </summary>
		private RequestOverviewWindow _requestOverviewWindow;
		private ManualResetEvent _windowCreatedEvent;
		private bool _showWindowStarted;
		private readonly object _showWindowLock = new object();
		
		public RequestOverview(IRequestMap requestMap, IJalnoTix jalnoTix, ITortatiaTracer tortatiaTracer)
		{
			_jalnoTix = jalnoTix;
			_tortatiaTracer = tortatiaTracer;
			_requestMap = requestMap;
		}

		/// <summary>
		/// The window raises GetRequests from its update button on its own thread, so Update is
		/// called directly here without going through the dispatcher.
		/// </summary>
		private void RequestOverviewWindowOnGetRequests(object sender, EventArgs eventArgs)
		{
			var subscriptions = _requestMap.GetSubsciptions();
			var requests = _requestMap.GetRequests();

			_requestOverviewWindow.Update(subscriptions, requests);
		}

		public void Refresh()
		{
			// The map is read on the caller's thread; only the returned references are carried
			// into the queued action, which runs later on the window thread.
			var subscriptions = _requestMap.GetSubsciptions();
			var requests = _requestMap.GetRequests();

			if (_requestOverviewWindow != null)
			{
				_requestOverviewWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
					new Action(() => { _requestOverviewWindow.Update(subscriptions, requests); }));
			}
		}
		
		public void SelectSubscription(int requestId)
		{
			if (_requestOverviewWindow != null)
			{
				_requestOverviewWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
					new Action(() => { _requestOverviewWindow.SelectRequest(requestId); }));
			}
		}

		public void UpdateSignalrConsumerQueueCount(int queueCount)
		{
			if (_requestOverviewWindow != null)
			{
				_requestOverviewWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
					new Action(() => { _requestOverviewWindow.UpdateSignalRConsumerQueueCounter(queueCount); }));
			}
		}
		
		public void UpdateProxyQueueCount(int queueCount)
		{
			if (_requestOverviewWindow != null)
			{
				_requestOverviewWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
					new Action(() => { _requestOverviewWindow.UpdateProxyQueueCounter(queueCount); }));
			}
		}

		public void Dispose()
		{
			// Dispatcher.FromThread returns null when the thread has no dispatcher, and then
			// nothing is queued. InvokeShutdown runs last so that Close and Dispose execute while
			// the dispatcher still processes work; once it stops, Dispatcher.Run returns and the
			// thread leaves the tracer.
			var dispatcher = Dispatcher.FromThread(_showRequestWindowThread);
			if (dispatcher != null)
			{
				dispatcher.BeginInvoke(DispatcherPriority.Normal,
					new Action(() =>
					{
						_requestOverviewWindow.Close();
						_requestOverviewWindow.Dispose();
						dispatcher.InvokeShutdown();
					}));
			}
		}

		public void Show()
		{
			ShowRequestWindow();
		}

		private void ShowRequestWindow()
		{
			if (_showWindowStarted)
			{
				return;
			}
			lock (_showWindowLock)
			{
				 _showWindowStarted = true;
				_windowCreatedEvent = new ManualResetEvent(false);

				if (_requestOverviewWindow == null)
				{
					_jalnoTix.Info("ro: Starting window thread");
					CreateAndStartWindowThread();
				}
				else
				{
					_jalnoTix.Info("ro: Activating request overview window");
					_requestOverviewWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
						new Action(() =>
						{
							// Repeats the window-thread setup: the host process's main window
							// handle becomes the owner and is also stored so focus can return to
							// it when the window hides.
							var windowInteropHelper = new WindowInteropHelper(_requestOverviewWindow);
             				windowInteropHelper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
							windowInteropHelper.EnsureHandle();

							_requestOverviewWindow.SetOwnerProcess(windowInteropHelper.Owner);
							_requestOverviewWindow.GetRequests += RequestOverviewWindowOnGetRequests;
							_requestOverviewWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
							_windowCreatedEvent.Set();
						}));
					_jalnoTix.Info("ro: Loading metadata");
				}

				_showWindowStarted = false;
			}
			
			// Joining the current thread to itself cannot complete, so this blocks for the full
			// 3000 ms timeout, giving the window thread time to assign _requestOverviewWindow
			// before the check below.
			Thread.CurrentThread.Join(3000);

			// If the window still does not exist after the wait, it is not shown on this call.
			if(_requestOverviewWindow != null)
			_requestOverviewWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				_requestOverviewWindow.Show();
				_requestOverviewWindow.Activate();
			}));
		}

		private void CreateAndStartWindowThread()
		{
			_showRequestWindowThread = new Thread(type =>
			{
				_tortatiaTracer.EnterThread("SOLRIMEX.RequestWindowThread");
				Thread.CurrentThread.Name = "SOLRIMEX.RequestWindowThread";

				// Creating the window here makes this thread its dispatcher thread; EnsureHandle
				// creates the native handle without showing the window, so the owner is set before
				// the first Show.
				_requestOverviewWindow = new RequestOverviewWindow();
				var windowInteropHelper = new WindowInteropHelper(_requestOverviewWindow);
				windowInteropHelper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
				windowInteropHelper.EnsureHandle();

				_requestOverviewWindow.SetOwnerProcess(windowInteropHelper.Owner);
				_requestOverviewWindow.GetRequests += RequestOverviewWindowOnGetRequests;
				_requestOverviewWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				_windowCreatedEvent.Set();
				
				// Pumps messages for the window until Dispose calls InvokeShutdown.
				Dispatcher.Run();
				_tortatiaTracer.LeaveThread("SOLRIMEX.RequestWindowThread");
			})
			{
				// For the WPF window to be a well-behaving modless window in the host process, we must have the 
				// new thread also in an STA
				
				//http://stackoverflow.com/questions/4151408/wpf-window-owner-set-but-no-taskbar-button-icon-in-host-process
			};
			// The apartment state can only be set before Start.
			_showRequestWindowThread.SetApartmentState(ApartmentState.STA);
			_showRequestWindowThread.Start();
		}
	}
}
