/*
 * Keeps one Ninject kernel for the whole add-in behind a lock. Kernel and Initialize both build it
 * through CreateKernel when none exists, and ResolveDependency goes through Kernel. Dispose drops
 * the kernel, so the next access builds a fresh one with fresh instances. CreateKernel binds each
 * interface to its implementation in singleton scope, so within one kernel each binding yields a
 * single shared instance, and constructor injection wires the Excel layer, request handling,
 * service layer and data access together.
 */
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using IDataAccessLayer.OHLC;
using IDataAccessLayer.Quote;
using IDataAccessLayer.Spot;
using IDataAccessLayer.Trade;
using JalnoTix;
using JalnoTix.Interfaces;
using Ninject;
using SOLRIMEX.DataAccessLayer;
using SOLRIMEX.DataAccessLayer.Funda;
using SOLRIMEX.DataAccessLayer.Metadata;
using SOLRIMEX.DataAccessLayer.Ohlc;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.DataAccessLayer.Spot;
using SOLRIMEX.DataAccessLayer.Trade;
using SOLRIMEX.GlobalSettings;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;
using SOLRIMEX.ServiceLayer.Forecast;
using ContractPickerWpf;
using VelreVia;
using VelreVia.Authentication;
using VelreVia.ContractPicker;
using VelreVia.Excel;
using VelreVia.ExcelStyling;
using VelreVia.Forecast;
using VelreVia.Funda;
using VelreVia.Observables;
using VelreVia.Ohlc;
using VelreVia.Requests;
using VelreVia.Ribbon;
using VelreVia.Spot;
using VelreVia.TableBuffer;
using VelreVia.Trade;

namespace CompositionRoot
{
    /// <summary>
    /// The add-in's composition root. The kernel is made on first use, because the add-in resolves
    /// its logger and settings before it calls Initialize, and every service is a singleton, so
    /// what is resolved before Initialize is what the rest of the add-in gets. The host may rebind
    /// services through Kernel before the add-in starts.
    /// </summary>
    public static class NinjectMapper
    {
        /// <summary>
        /// Guards _kernel so that threads reaching first use together build only one kernel, and so
        /// that Dispose cannot clear it while another thread is building it.
        /// </summary>
        private static readonly object KernelLock = new object();
        private static IKernel _kernel;

        public static IKernel Kernel
        {
            get
            {
                lock (KernelLock)
                {
                    // Builds and stores the kernel on first read, inside the lock, so every later
                    // read returns the same one until Dispose.
                    return _kernel ?? (_kernel = CreateKernel());
                }
            }
        }

        public static T ResolveDependency<T>()
        {
            // Resolving goes through Kernel, so calling this before Initialize builds the kernel
            // at that point.
            return Kernel.Get<T>();
        }

        public static void Initialize()
        {
            lock (KernelLock)
            {
                // Skipped when an earlier Kernel read already built it; building again here would
                // drop the instances already resolved.
                if (_kernel == null)
                {
                    _kernel = CreateKernel();
                }
            }
        }

        /// <summary>
        /// Disposes the kernel and the services it made; the next use makes a new kernel.
        /// </summary>
        public static void Dispose()
        {
            lock (KernelLock)
            {
                // Ninject disposes the disposable singletons it made along with the kernel, so
                // instances taken from it earlier must not be used afterwards.
                _kernel?.Dispose();
                // Cleared so the next Kernel or Initialize call builds a new kernel instead of
                // returning the disposed one.
                _kernel = null;
            }
        }

        private static IKernel CreateKernel()
        {
            var kernel = new StandardKernel();

            // One binding for two interfaces in singleton scope gives IJalnoTix and
            // ITortatiaTracer the same SmartInspectLogger instance, so logging and tracing share
            // one object.
            kernel.Bind<IJalnoTix, ITortatiaTracer>().To<SmartInspectLogger>().InSingletonScope();
            // This settings singleton also reaches TradeHttpRequester and VersionChecker through
            // their constructors.
            kernel.Bind<IGlobalSOLRIMEXSettings>().To<GlobalSOLRIMEXSettings>().InSingletonScope();

            // Excel
            kernel.Bind<IExcelProxy>().To<ExcelProxyImproved>().InSingletonScope();
            kernel.Bind<IWorksheetHandler>().To<SmartWorksheetHandler>().InSingletonScope();
            kernel.Bind<IExcelPerformanceHandler>().To<ExcelPerformanceHandler>().InSingletonScope();
            // ExcelEventListenerProxy attaches its Excel event handlers in its constructor, so
            // singleton scope keeps them attached once per kernel. It is built from the
            // IExcelProxy, IExcelEventListener, IClientData, logger, ribbon state and settings
            // handler bound in this method.
            kernel.Bind<IExcelEventListenerProxy>().To<ExcelEventListenerProxy>().InSingletonScope();
            kernel.Bind<IExcelEventListener>().To<ExcelEventListener>().InSingletonScope();
            kernel.Bind<IExcelMonitor>().To<ExcelMonitor>().InSingletonScope();
            kernel.Bind<IWriteToExcel>().To<ExcelWriter>().InSingletonScope();
            kernel.Bind<IReadFromExcel>().To<ExcelReader>().InSingletonScope();
            kernel.Bind<ISelectionMarker>().To<ShapeSelectionMarker>().InSingletonScope();
            kernel.Bind<IColorBrush>().To<ImprovedColorBrush>().InSingletonScope();

            // Ribbon, settings and windows
            kernel.Bind<IRibbonState>().To<RibbonState>().InSingletonScope();
            kernel.Bind<ISettingsHandler>().To<SettingsHandler>().InSingletonScope();
            kernel.Bind<IRequestOverivew>().To<RequestOverview>().InSingletonScope();
            kernel.Bind<IGuiLoader>().To<GuiLoader>().InSingletonScope();
            kernel.Bind<IContractPicker>().To<ContractPicker>().InSingletonScope();
            kernel.Bind<IUserInputReceiver>().To<UserInputReceiver>().InSingletonScope();
            kernel.Bind<ILoginFormHandler>().To<LoginFormHandler>().InSingletonScope();
            // Both trade requests take a credentials requester and report "Not authorized" to it
            // on cancel.
            kernel.Bind<IRequestCredentials>().To<CredentialsRequester>().InSingletonScope();

            // Requests and their output
            kernel.Bind<IRequestMap>().To<TortatiaRequestMap>().InSingletonScope();
            kernel.Bind<ISubscriptionHandler>().To<SubscriptionHandler>().InSingletonScope();
            kernel.Bind<IServiceComunicator>().To<ServiceComunicator>().InSingletonScope();
            kernel.Bind<IObservableFactory>().To<ObservableFactory>().InSingletonScope();
            kernel.Bind<ISpotRequestValidator>().To<SpotRequestValidator>().InSingletonScope();
            kernel.Bind<IOhlcRequestValidator>().To<OhlcRequestValidator>().InSingletonScope();
            kernel.Bind<ITradeRequestValidator>().To<TradeRequestValidator>().InSingletonScope();
            kernel.Bind<IForecastRequestValidator>().To<ForecastRequestValidator>().InSingletonScope();
            kernel.Bind<ITableBufferHandler>().To<IndependentTableBufferHandler>().InSingletonScope();
            kernel.Bind<ITableBufferOutputHandler>().To<ExcelWriterBufferOutputHandler>().InSingletonScope();
            kernel.Bind<IDataSeriesHandler>().To<DataSeriesHandler>().InSingletonScope();
            kernel.Bind<IObservableTextHandler>().To<ObservableTextHandler>().InSingletonScope();
            kernel.Bind<IFundaRequestValidator>().To<FundaRequestValidator>().InSingletonScope();
            // TableDataReceiver serves both IReceiveTableData and IReceiveSignalrStatusData as one
            // instance, so table data and SignalR status reach the same object.
            kernel.Bind<IReceiveTableData, IReceiveSignalrStatusData>().To<TableDataReceiver>().InSingletonScope();

            // Service layer
            kernel.Bind<IServiceSettingsHandler>().To<ServiceSettingsHandler>().InSingletonScope();
            kernel.Bind<IRequestTableData>().To<TableDataRequester>().InSingletonScope();
            kernel.Bind<IRequestCollection>().To<RequestCollection>().InSingletonScope();
            kernel.Bind<IQuoteRequestHandler>().To<QuoteRequestHandler>().InSingletonScope();
            kernel.Bind<IOhlcRequestHandler>().To<OhlcRequestHandler>().InSingletonScope();
            kernel.Bind<ISpotRequestHandler>().To<SpotRequestHandler>().InSingletonScope();
            kernel.Bind<IFundaRequestHandler>().To<FundaRequestHandler>().InSingletonScope();
            kernel.Bind<ITradeRequestHandler>().To<TradeRequestHandler>().InSingletonScope();
            kernel.Bind<IDataDispatcher>().To<DataDispatcher>().InSingletonScope();
            kernel.Bind<IQuoteMapper>().To<QuoteMapper>().InSingletonScope();
            kernel.Bind<IOhlcMapper>().To<OhlcMapper>().InSingletonScope();
            kernel.Bind<ISpotMapper>().To<SpotMapper>().InSingletonScope();
            kernel.Bind<ITradeMapper>().To<TradeMapper>().InSingletonScope();
            kernel.Bind<IFundaMapper>().To<FundaMapper>().InSingletonScope();
            kernel.Bind<IForecastMapper>().To<ForecastMapper>().InSingletonScope();
            kernel.Bind<IReceivePushData>().To<PushDataReceiver>().InSingletonScope();
            kernel.Bind<ISignalrConsumerStatusReceiver>().To<SignalrConsumerStatusReceiver>().InSingletonScope();
            kernel.Bind<IQuoteReceiver>().To<QuoteReceiver>().InSingletonScope();
            kernel.Bind<IOhlcReceiver>().To<OhlcReceiver>().InSingletonScope();
            kernel.Bind<ISpotReceiver>().To<SpotReceiver>().InSingletonScope();
            kernel.Bind<ITradeReceiver>().To<TradeReceiver>().InSingletonScope();
            kernel.Bind<IFundaReceiver>().To<FundaReceiver>().InSingletonScope();

            // Data access
            kernel.Bind<IRequestTortatiaData>().To<TortatiaDataRequester>().InSingletonScope();
            kernel.Bind<IMaster>().To<Master>().InSingletonScope();
            kernel.Bind<IAuthorizor>().To<Authorizor>().InSingletonScope();
            // Ninject resolves by need, so the order of bindings here does not matter. The
            // HttpRequester-based services in this document, TradeHttpRequester and
            // VersionChecker, get this one connection holder.
            kernel.Bind<ISignalRConnectionHolder>().To<SignalRConnectionHolder>().InSingletonScope();
            kernel.Bind<ISignalrClient>().To<SignalrClient>().InSingletonScope();
            kernel.Bind<IQuoteCacheHandler>().To<QuoteCacheHandler>().InSingletonScope();
            kernel.Bind<IOhlcHttpRequester>().To<OhlcHttpRequester>().InSingletonScope();
            kernel.Bind<ISpotHttpRequester>().To<SpotHttpRequester>().InSingletonScope();
            kernel.Bind<ITradeHttpRequester>().To<TradeHttpRequester>().InSingletonScope();
            kernel.Bind<IFundaHttpRequester>().To<FundaHttpRequester>().InSingletonScope();
            kernel.Bind<IRequestMetadata>().To<MetadataRequester>().InSingletonScope();
            kernel.Bind<IGetRoles>().To<RolesRequester>().InSingletonScope();
            // VersionChecker builds on HttpRequester, so it needs the settings, connection holder
            // and logger bound above.
            kernel.Bind<IVersionChecker>().To<VersionChecker>().InSingletonScope();
            kernel.Bind<IClientData>().To<ClientData>().InSingletonScope();
            kernel.Bind<IManualLogin>().To<ManualLogin>().InSingletonScope();

            // The kernel is returned without resolving anything, so no service is constructed
            // until something asks for it.
            return kernel;
        }
    }
}
