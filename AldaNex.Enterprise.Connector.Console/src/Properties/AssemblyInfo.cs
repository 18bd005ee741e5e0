using AldaNex.Enterprise.Connector.Logging;

// The console logs first, so log4net takes its configuration from this assembly's attribute.
[assembly: Log4netCustomConfigurator]
