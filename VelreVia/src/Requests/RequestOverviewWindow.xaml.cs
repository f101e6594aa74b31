/*
 * Fills and checks the request overview window. Update rebuilds the subscription list and the
 * per-kind counters from the request map's dictionaries. Choosing a row in the subscription grid
 * shows that subscription's entity in a second grid. The check button marks first cells dark red
 * by how old each entity's last received date is. Update, SelectRequest and the check hold
 * _subscritionLock, and since controls are touched throughout, callers come in on the window's
 * thread, as RequestOverview does through the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SOLRIMEX.ServiceLayer.Forecast;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;
using SOLRIMEX.ServiceLayer.Quote;

namespace VelreVia.Requests
{
	public partial class RequestOverviewWindow
	{
		private readonly object _subscritionLock;
		private readonly List<Subscription> _subscriptions;
		/// <summary>
		/// Each entity list holds at most one item, the selected subscription's entity, wrapped in
		/// a list because ItemsSource needs a collection.
		/// </summary>
		private readonly List<QuoteEntity> _quoteEntity;
        private readonly List<OhlcEntity> _ohlcEntity;
        private readonly List<ForecastEntity> _forecastEntity;
        private readonly List<FundaEntity> _fundaEntity;
        private readonly List<TradeEntity> _tradeEntity;
        private readonly List<SpotEntity> _spotEntity;
		private int _otherCounter;
		private int _tradeCouter;
		private int _ohlcCounter;
		private int _fundaCounter;
		private int _spotCounter;
		private int _quoteCounter;

		public void Update(ConcurrentDictionary<Guid, Subscription> currentSubscriptions, ConcurrentDictionary<int, ExcelRequest> currentRequests)
		{
			lock (_subscritionLock)
			{
				_subscriptions.Clear();
		 
				_otherCounter = 0;
				_tradeCouter = 0;
				_ohlcCounter = 0;
				_fundaCounter = 0;
				_spotCounter = 0;
				_quoteCounter = 0;

				// Kinds are told apart by the runtime type's simple name, so any other type name
				// falls into other; Funda and Forecast share one counter. Example: two
				// OhlcSubscription, one ForecastSubscription and one unlisted type give Ohlc 2,
				// Funda 1, other 1.
				foreach (var sub in currentSubscriptions)
				{
					if (sub.Value.GetType().Name == "OhlcSubscription")
					{
						_ohlcCounter++;
					}
					else if (sub.Value.GetType().Name == "SpotSubscription")
					{
						_spotCounter++;
					}
					else if (sub.Value.GetType().Name == "FundaSubscription" || sub.Value.GetType().Name == "ForecastSubscription")
					{
						_fundaCounter++;
					}
					else if (sub.Value.GetType().Name == "TradeSubscription")
					{
						_tradeCouter++;
					}
					else if (sub.Value.GetType().Name == "QuoteSubscription")
					{
						_quoteCounter++;
					}
					else
					{
						_otherCounter++;
					}
					_subscriptions.Add(sub.Value);
				}

				label_Count_Funda.Content = _fundaCounter.ToString();
				label_Count_spot.Content = _spotCounter.ToString();
				label_Count_Trades.Content = _tradeCouter.ToString();
				label_Count_Quote.Content = _quoteCounter.ToString();
				label_Count_Ohlc.Content = _ohlcCounter.ToString();
				label_Count_other.Content = _otherCounter.ToString();
				
				// Setting null first makes the grid re-read the same List instance, which raises
				// no change notifications; the entity grid is emptied because the earlier
				// selection may no longer be listed.
				DataGridSubscriptions.ItemsSource = null;
				DataGridSubscriptions.ItemsSource = _subscriptions;
				dataGridEntity.ItemsSource = null;

				// Totals are counted from the dictionaries themselves; requests get only this
				// total, with no breakdown by kind.
				label_Count_TotalSubscriptions.Content = currentSubscriptions.Count();
				label_Count_TotalRequests.Content = currentRequests.Count();
			}
		}
        
		public void SelectRequest(int requestId)
		{
			lock (_subscritionLock)
			{
				// Each match is assigned in turn, so the last matching subscription stays
				// selected; with no match the selection is unchanged.
				var query = _subscriptions.Where(subscription => subscription.RequestId == requestId);

				foreach (var sub in query)
				{
					DataGridSubscriptions.SelectedItem = sub;
				}
			}
		}

		private void buttonUpdate_Click(object sender, RoutedEventArgs e)
		{
			// RequestOverview handles GetRequests by reading the request map and calling Update;
			// with no handler the click does nothing.
			if(GetRequests != null)
				GetRequests(this, new EventArgs());
		}

		private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
		{
			this.DataContext = _subscriptions;
		}

		private void BtnMaximizeWindow_Click(object sender, RoutedEventArgs e)
		{
			// The icon shows what the button will do next: restore-down while maximized, maximize
			// otherwise.
			if (WindowState == WindowState.Maximized)
			{
				iconWindowSize.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("../Icons/maxbutton.png", UriKind.Relative));
				WindowState = WindowState.Normal;
			}
			else
			{
				iconWindowSize.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("../Icons/restoreDown.png", UriKind.Relative));
				WindowState = WindowState.Maximized;
			}
		}

		private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			// Close raises Closing; OnClosing, when it handles that event, cancels it and hides
			// the window instead.
			Close();
		}

		private void DataGrid_OnSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
		{
			if (((DataGrid)sender).SelectedItem == null)
				return;
			
			// Types are tested in this order and the first match wins; an entity of none of these
			// types leaves the entity grid showing its previous content.
			if (((Subscription)((DataGrid)sender).SelectedItem).Entity is OhlcEntity)
			{
				_ohlcEntity.Clear();
				_ohlcEntity.Add(((Subscription)((DataGrid)sender).SelectedItem).Entity as OhlcEntity);
				dataGridEntity.ItemsSource = null;
				dataGridEntity.ItemsSource = _ohlcEntity;
			}
			else if (((Subscription)((DataGrid)sender).SelectedItem).Entity is QuoteEntity)
			{
				_quoteEntity.Clear();
				_quoteEntity.Add(((Subscription)((DataGrid)sender).SelectedItem).Entity as QuoteEntity);
				dataGridEntity.ItemsSource = null;
				dataGridEntity.ItemsSource = _quoteEntity;
			}
			else if(((Subscription)((DataGrid)sender).SelectedItem).Entity is SpotEntity)
			{
				_spotEntity.Clear();
				_spotEntity.Add(((Subscription)((DataGrid)sender).SelectedItem).Entity as SpotEntity);
				dataGridEntity.ItemsSource = null;
				dataGridEntity.ItemsSource = _spotEntity;
			}
			else if (((Subscription)((DataGrid)sender).SelectedItem).Entity is ForecastEntity)
			{
				_forecastEntity.Clear();
				_forecastEntity.Add(((Subscription)((DataGrid)sender).SelectedItem).Entity as ForecastEntity);
				dataGridEntity.ItemsSource = null;
				dataGridEntity.ItemsSource = _forecastEntity;
			}
			else if (((Subscription)((DataGrid)sender).SelectedItem).Entity is FundaEntity)
			{
				_fundaEntity.Clear();
				_fundaEntity.Add(((Subscription)((DataGrid)sender).SelectedItem).Entity as FundaEntity);
				dataGridEntity.ItemsSource = null;
				dataGridEntity.ItemsSource = _fundaEntity;
			}
			else if (((Subscription)((DataGrid)sender).SelectedItem).Entity is TradeEntity)
			{
				_tradeEntity.Clear();
				_tradeEntity.Add(((Subscription)((DataGrid)sender).SelectedItem).Entity as TradeEntity);
				dataGridEntity.ItemsSource = null;
				dataGridEntity.ItemsSource = _tradeEntity;
			}
		}

		private void BtnCheck_Click(object sender, RoutedEventArgs e)
		{
			lock (_subscritionLock)
			{ 
					//Get the current time
					DateTime todayMidnight;
					DateTime currentTime = DateTime.Now;
					int year = currentTime.Year;
					int month = currentTime.Month;
					int day = currentTime.Day;
			
					int hour = DateTime.Now.Hour;
					todayMidnight = new DateTime(year, month, day);
			
					// Day names come from en-GB, so the comparison with Monday below does not
					// depend on the user's culture.
					CultureInfo ci = new CultureInfo("en-GB");
					DateTimeFormatInfo dtf = ci.DateTimeFormat;
					string dayString = dtf.GetDayName(DateTime.Today.DayOfWeek);
					//If there are any datagrid records, iterate through them and highlight red the ones that don't follow the time
					//limitation process	
					
					if (DataGridSubscriptions.Items.Count == 0)
						return;		
			
					// Rows with no generated container are skipped. Each checked cell is reset to
					// white first, so a mark from an earlier check clears.
					for (int i = 0; i < DataGridSubscriptions.Items.Count; i++)
					{
						var row = (DataGridRow)DataGridSubscriptions.ItemContainerGenerator.ContainerFromIndex(i);
						if (row == null)
							continue;
						
						var cell = DataGridSubscriptions.Columns[0].GetCellContent(row) as TextBlock;
							if (cell != null)
							{
								cell.Background = Brushes.White;

								var item = DataGridSubscriptions.Items[i];

								//this will select the row based on the index and scroll into view
								DataGridSubscriptions.SelectedItem = item; 
								// Each checked row becomes the selected item in turn, so the last
								// checked row stays selected.
								DataGridSubscriptions.UpdateLayout();
								DataGridSubscriptions.ScrollIntoView(item);
					
								TraversalRequest tAction = new TraversalRequest(FocusNavigationDirection.Next);

								row.MoveFocus(tAction);
						
								if (((Subscription)row.Item).Entity is OhlcEntity)
								{
									// On Monday before 18:00 the limit reaches three days back: at
									// Monday 10:00 it is Friday 00:00, so Thursday's data is
									// flagged and Friday's is not.
									if (dayString == "Monday" )
									{
										if (DateTime.Now.Hour < 18 && ((OhlcEntity)((Subscription)row.Item).Entity).LastReceivedDate < todayMidnight.AddDays(-3))
										{
											cell.Background = Brushes.DarkRed;	
										}
							
										// From 18:00, data older than today midnight is stale.
										if (DateTime.Now.Hour >= 18 && ((OhlcEntity)((Subscription)row.Item).Entity).LastReceivedDate < todayMidnight)
										{
											cell.Background = Brushes.DarkRed;	
										}
									}
									else
									{
										// On other days before 18:00 the limit is yesterday
										// midnight: at Wednesday 09:00 it is Tuesday 00:00, so
										// Monday's data is flagged. The continue skips the 18:00
										// check, which cannot hold in the same pass.
										if (DateTime.Now.Hour < 18 && ((OhlcEntity)((Subscription)row.Item).Entity).LastReceivedDate < todayMidnight.AddDays(-1))
										{
											cell.Background = Brushes.DarkRed;	
											continue;
										}
							
										if (DateTime.Now.Hour >= 18 && ((OhlcEntity)((Subscription)row.Item).Entity).LastReceivedDate < todayMidnight)
										{
											cell.Background = Brushes.DarkRed;	
										}
									}
								}
								else if(((Subscription)row.Item).Entity is SpotEntity)
								{
									// From 12:00 onward, Spot data whose latest row is dated before
									// tomorrow is flagged.
									if (DateTime.Now.Hour > 11)
									{ 
										// Example: at 14:00 even a timestamp of 23:00 today is
										// before tomorrow midnight and gets marked.
										if (((SpotEntity)((Subscription)row.Item).Entity).LastReceivedDate < todayMidnight.AddDays(1))
										{
											cell.Background = Brushes.DarkRed;																		
										}
									}
									else
									{
										// Before 12:00, Spot data earlier than today midnight is
										// stale.
										if (((SpotEntity)((Subscription)row.Item).Entity).LastReceivedDate < todayMidnight.AddDays(0))
										{
											if (DateTime.Now.Hour <= 11)
											{
												cell.Background = Brushes.DarkRed;																		
											}
										}	
									}
								}
							}
						}
					}
				}

			private void SelectCurrentItem()
			{
					// Selects the item at the items view's current position.
					DataGridSubscriptions.SelectedItem = DataGridSubscriptions.Items.CurrentItem;
			}

			public void UpdateSignalRConsumerQueueCounter(int queueCount)
			{
				// Touches a control, so RequestOverview queues this call on the window's
				// dispatcher.
				label_Count_queue.Content = queueCount;
			}

			public void UpdateProxyQueueCounter(int queueCount)
			{
				label_Proxy_Count_queue.Content = queueCount;
			}
	}
}
