// Stand-in for the ServerSync library: config entries and custom values shared from the server
// to its clients. In one process the values are set locally and their change events fire.
namespace ServerSync
{
    public class ConfigSync { }
    public class CustomSyncedValue<T> { }
}
