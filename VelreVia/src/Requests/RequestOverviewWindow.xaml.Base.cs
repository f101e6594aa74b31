/*
 * Sets up the window and its hide-on-close behaviour: the constructor creates the lists and lock
 * the window code uses, SetOwnerProcess stores a native window handle, and OnClosing hides the
 * window and returns focus to that handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace VelreVia.Requests
{
	public partial class RequestOverviewWindow : IDisposable
	{
		[DllImport("user32.dll", EntryPoint = "SetFocus")]
		private static extern IntPtr SetFocus(IntPtr hWnd);

		private IntPtr _intPtrOfExcel;

		public event EventHandler GetRequests;

		public RequestOverviewWindow()
		{
			_subscritionLock = new object();
			_subscriptions = new List<Subscription>();

			_quoteEntity = new List<SOLRIMEX.ServiceLayer.Quote.QuoteEntity>();
			_ohlcEntity = new List<SOLRIMEX.ServiceLayer.Ohlc.OhlcEntity>();
			_spotEntity = new List<SOLRIMEX.ServiceLayer.Spot.SpotEntity>();
			_forecastEntity = new List<SOLRIMEX.ServiceLayer.Forecast.ForecastEntity>();
			_fundaEntity = new List<SOLRIMEX.ServiceLayer.Funda.FundaEntity>();
			_tradeEntity = new List<SOLRIMEX.ServiceLayer.Trade.TradeEntity>();

			InitializeComponent();
			
			// Done after InitializeComponent, since the label exists only once the XAML content is
			// loaded.
			label_Count_Quote.SetBinding(System.Windows.Controls.ContentControl.ContentProperty, new System.Windows.Data.Binding("QuoteCounter"));
		}

		/// <summary>
		/// Cancelling keeps the same instance alive, so RequestOverview.Show can show and activate
		/// it again; SetFocus targets the handle stored by SetOwnerProcess.
		/// </summary>
		private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			//Set the focus back to excel
			e.Cancel = true;
			Hide();
			SetFocus(_intPtrOfExcel);
		}

		public void Dispose()
		{
		}

		internal void SetOwnerProcess(IntPtr intPtr)
		{
			_intPtrOfExcel = intPtr;
		}
	}
}
