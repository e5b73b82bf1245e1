/*
 * Holds the connection details for a database server; every property is init-only, so values are
 * fixed once the object is built.
 */
namespace NotarisSetup.Backup
{
    public sealed class ServerCredentials
    {
        public string ServerIP { get; init; } = string.Empty;
        public string DbName { get; init; } = string.Empty;
        public int Port { get; init; }
        public string UserID { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
        public bool UseDefaultCredentials { get; init; }
    }
}
