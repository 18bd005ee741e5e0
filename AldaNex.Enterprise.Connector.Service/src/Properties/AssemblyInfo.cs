using System.Runtime.InteropServices;

// ADCDomainManager.AppGuid() reads this Guid and hands it to the connector's Starter.
[assembly: Guid("acc6a6fa-ee97-4ddc-8c1c-16dd9323cbb5")]
