using AldaNex.Enterprise.Connector.Logging;

// Configures log4net from the application's config file when the connector first logs.
[assembly: Log4netCustomConfigurator]
