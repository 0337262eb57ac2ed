using NLog;
using CALLAREL.ACQModel;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.ACQModel.WCF;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManagerRepositories;
using CALLAREL.FileRepository;
using CALLAREL.IO;
using CALLAREL.Parsing;
using System;
using System.Configuration;
using System.Net;
using System.Net.NetworkInformation;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace CALLAREL.ACQ.Service
{
  /// <summary>
  /// Specifies the Unity configuration for the main container.
  /// </summary>
  public class UnityConfig
  {
    #region Unity Container
    /// <summary>
    /// Lazy is thread-safe by default, so RegisterTypes runs only once per process.
    /// </summary>
    private static Lazy<IUnityContainer> container =
      new Lazy<IUnityContainer>(() =>
      {
        var container = new UnityContainer();
        RegisterTypes(container);
        return container;
      });

    /// <summary>
    /// Gets the configured Unity container.
    /// </summary>
    public static IUnityContainer GetConfiguredContainer()
    {
      return container.Value;
    }
    #endregion

    /// <summary>Registers the type mappings with the Unity container.</summary>
    /// <param name="container">The unity container to configure.</param>
    /// <remarks>There is no need to register concrete types such as controllers or
    /// API controllers (unless you want to change the defaults), as Unity
    /// allows resolving a concrete type even if it was not previously registered.</remarks>
    public static void RegisterTypes(IUnityContainer container)
    {
      //input manager singleton
      container.RegisterType<InputManager, InputManager>(new ContainerControlledLifetimeManager());

      //output manager singleton
      container.RegisterType<OutputManager, OutputManager>(new ContainerControlledLifetimeManager());



      //config monitor singleton
      container.RegisterType<CALLAREL.ConfigMonitoring.Client.ConfigMonitor, CALLAREL.ConfigMonitoring.Client.ConfigMonitor>(
        new ContainerControlledLifetimeManager(),
        new InjectionConstructor(
          new ResolvedParameter<IHubConnection>("HubConnection_Config"),
          new CallarelFileRepository(new AppSettingsRepository())
        )
      );

      container.RegisterType<ResourceManager, ResourceManager>(new ContainerControlledLifetimeManager());

      container.RegisterType<AutoDetectServiceMonitor, AutoDetectServiceMonitor>(TypeLifetime.Singleton);

      // Singleton so the service and the WCF handler drive one engine.
      container.RegisterType<ACQ, ACQ>(new ContainerControlledLifetimeManager());

      //EF Repositories
      container.RegisterType<IDetectedMessageRepository, DetectedMessageRepository>(new ContainerControlledLifetimeManager());
      // Singletons, so ReferenceDataSources and the SourceIdExtensions factory share one
      // DeviceConfigurationRepository.
      container.RegisterType<IDeviceConfigurationRepository, DeviceConfigurationRepository>(new ContainerControlledLifetimeManager());
      container.RegisterType<IReferenceRepository, ReferenceRepository>(new ContainerControlledLifetimeManager());

      //data manager stuff
      container.RegisterType<IReferenceDataSources, ReferenceDataSources>(
        new ContainerControlledLifetimeManager(),
        new InjectionConstructor(new ResolvedParameter<IDeviceConfigurationRepository>(), new ResolvedParameter<ISourceRepository>(), "CALLAREL.ACQ.Service")
      );

      // settings repo singleton -- help ensure consistency among current app settings in program
      container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());




      //file based repository for current config state
      container.RegisterType<CALLAREL.ElroDor.Interfaces.IConfigurationStateManager, CALLAREL.ElroDor.Repositories_EF.FileConfigurationStateManager>();



      #region Output definitions

      // Transient, so every resolve gets its own sink.
      container.RegisterType<IInterfaceDataSink<ByteBuffer>, BlockingCALLARELInterfaceDataSink<ByteBuffer>>();


      //shared config file provider - used by all outputs that write the configuration to persistent storage
      container.RegisterType<ICallarelFileRepository, CallarelFileRepository>();


      //config hub connection
      container.RegisterType<IHubConnection, ConfigHubConnection>(
        "HubConnection_Config",
        new InjectionConstructor(
          ConfigurationManager.AppSettings["ACQ.HubBaseUrl"],
          "ACQ"
        )
      );


      //signalr local hub
      container.RegisterType<IOutput, SignalROutput>("Output_SignalR");

      //mysql local host
      container.RegisterType<IOutput, MySQLOutput>("Output_MySQL");

      //file (sqlite callarel database)
      container.RegisterType<IOutput, FileOutput>("Output_File");

      //udp server
      container.RegisterType<IOutput, UDPOutput>("Output_UDP");

      //qaqc
      container.RegisterType<IOutput, QAQCOutput>("Output_QAQC");


      //remote database conditional code
      if (UnityConfig.isMySQLTargetRemote())
      {
        // Registered under its own name so it adds to "Output_MySQL" rather than replacing it. It
        // is present only when the database host is judged remote.
        container.RegisterType<IOutput, MySQLOutput>("Output_MySQL_Localhost", new InjectionConstructor(true));
      }

      #endregion

      #region WCF Types

      //WCF impl
      container.RegisterType<IACQCommand, ACQCommand_WCF>();

      #endregion


      //data manager repositories
      container.RegisterType<ISourceRepository, SourceRepository>();
      // Transient, so every resolve gets a new repository.
      container.RegisterType<IObservationRepository, ObservationRepository>();
      container.RegisterType<IMessageRepository, MessageRepository>();

      //observation parser
      container.RegisterType<IObservationParser, ObservationParser>(new ContainerControlledLifetimeManager());


      //Source object dependency
      SourceIdExtensions.Init(() => { return container.Resolve<IDeviceConfigurationRepository>(); }); //use container to resolve instance

      //DataManager singleton
      container.RegisterType<IDataManager, CALLAREL.DataManagerModel.DataManager>(new ContainerControlledLifetimeManager());

    }
    private static bool isMySQLTargetRemote()
    {
      //remote database conditional code
      IPHostEntry localHostInfo = Dns.GetHostEntry(Dns.GetHostName());
      string connStringHost = getHostFromConnectionString();
      bool areRemote = true;

      try
      {
        // If this lookup fails, areRemote stays true, so the local output is still added.
        IPHostEntry connStringHostInfo = Dns.GetHostEntry(connStringHost);

        foreach (var hostAddress in connStringHostInfo.AddressList)
          if (IPAddress.IsLoopback(hostAddress) || (-1 != Array.IndexOf(localHostInfo.AddressList, hostAddress)))
          {
            //if is local host or this ip address is in this host's address list
            Console.WriteLine("{0} IsLocal", connStringHost);
            areRemote = false;
            break;
          }
      }
      catch
      {
        Console.WriteLine("Unknown host: {0}", connStringHost);
      }

      return areRemote;
    }

    private static string getHostFromConnectionString()
    {
      string connString = ConfigurationManager.ConnectionStrings["callarelEntities"].ConnectionString;
      // Skips the 27 characters of "provider connection string=" plus the opening quote. For
      // example, provider connection string="server=db1;database=v" leaves server=db1;database=v".
      connString = connString.Substring(connString.IndexOf("provider connection string=") + 28);//gets just the mysql connection standard substring part of entire EF connstring
      // Assumes the provider part is last and its closing quote is the final character, so
      // server=db1;database=v" becomes server=db1;database=v.
      connString = connString.Substring(0, connString.Length - 1);//now remove last " on end of between quoteds

      // Server may hold a host name or an IP address, and GetHostEntry accepts either.
      return new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(connString).Server;
    }
  }
}
