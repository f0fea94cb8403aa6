/*
 * Holds one shared set of proxy settings, reached through Instance and filled in by Init, the only
 * place the properties can change. UseProxy is true for every ProxyType other than None.
 */
namespace StockSubmitter.Net
{
    class HTTPProxyConfiguration
    {
        public static HTTPProxyConfiguration Instance { get; } = new HTTPProxyConfiguration();

        public ProxyType ProxyType { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public string Login { get; private set; }
        public string Password { get; private set; }

        public void Init(ProxyType type, string host, int port, string login, string password)
        {
            ProxyType = type;
            Host = host;
            Port = port;
            Login = login;
            Password = password;
        }

        public bool UseProxy { get => ProxyType != ProxyType.None; }
    }
}
