/*
 * Internal contract that turns an IConfiguration into a SerilogConfiguration object.
 */
using Microsoft.Extensions.Configuration;

namespace norlaLio.Services.ServiceConsole.Serilog.Contracts;
internal interface ISerilogConfigurationParser
{
	SerilogConfiguration ParseConfig(IConfiguration configuration);
}
