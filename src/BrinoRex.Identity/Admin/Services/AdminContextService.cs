using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services
{
    /// <summary>
    /// Manages the current context (server, realm, client selection)
    /// </summary>
    public class AdminContextService
    {
        private readonly IAdminConfigStorage _storage;
        private readonly IServerRegistry _serverRegistry;
        private AdminContext _context = new();
        private bool _initialized;

        /// <summary>
        /// Event raised when the context changes
        /// </summary>
        public event Action? ContextChanged;

        /// <summary>
        /// Current context
        /// </summary>
        public AdminContext Context => _context;

        /// <summary>
        /// Currently selected server
        /// </summary>
        public AdminServer? CurrentServer => _context.CurrentServer;

        /// <summary>
        /// Currently selected realm (for Keycloak servers)
        /// </summary>
        public string? CurrentRealm => _context.CurrentRealm;

        /// <summary>
        /// Currently selected client
        /// </summary>
        public string? CurrentClient => _context.CurrentClient;

        /// <summary>
        /// Whether a server is currently selected
        /// </summary>
        public bool HasServer => _context.HasServer;

        /// <summary>
        /// Whether the service has been initialized
        /// </summary>
        public bool IsInitialized => _initialized;

        public AdminContextService(IAdminConfigStorage storage, IServerRegistry serverRegistry)
        {
            _storage = storage;
            _serverRegistry = serverRegistry;
        }

        /// <summary>
        /// Initialize context from storage
        /// </summary>
        public async Task InitializeAsync()
        {
            // Runs once. Later calls return at once, including after a failed attempt.
            if (_initialized) return;

            try
            {
                // Restore last selected server
                var lastServerId = await _storage.GetLastSelectedServerIdAsync();
                // Selection falls back in this order: the last selected server if the registry
                // still has it, then the registry's default, then the first registered server.
                // None of these steps raise ContextChanged.
                if (!string.IsNullOrEmpty(lastServerId))
                {
                    var server = await _serverRegistry.GetServerAsync(lastServerId);
                    if (server != null)
                    {
                        await SelectServerAsync(server, notifyChange: false);
                    }
                }

                // If no server selected, select default
                if (_context.CurrentServer == null)
                {
                    var defaultServer = await _serverRegistry.GetDefaultServerAsync();
                    if (defaultServer != null)
                    {
                        await SelectServerAsync(defaultServer, notifyChange: false);
                    }
                }

                // Still no server? Select first available
                if (_context.CurrentServer == null)
                {
                    var servers = await _serverRegistry.GetAllServersAsync();
                    if (servers.Count > 0)
                    {
                        await SelectServerAsync(servers[0], notifyChange: false);
                    }
                }

                _initialized = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to initialize context: {ex.Message}");
                // Marked initialized even on failure, so it isn't retried. The context keeps
                // whatever was selected before the error.
                _initialized = true;
            }
        }

        /// <summary>
        /// Select a server
        /// </summary>
        public async Task SelectServerAsync(AdminServer server, bool notifyChange = true)
        {
            // The server id is persisted on every call, including the restore during
            // InitializeAsync.
            _context.CurrentServer = server;
            _context.CurrentClient = null; // Reset client when server changes

            // Save selection
            await _storage.SetLastSelectedServerIdAsync(server.Id);

            // For Keycloak, restore last realm or use default
            if (server.Type == ServerType.Keycloak)
            {
                var lastRealm = await _storage.GetLastSelectedRealmAsync(server.Id);
                // The realm is the one remembered for this server, else the server's DefaultRealm,
                // else "master". Non-Keycloak servers carry no realm.
                _context.CurrentRealm = lastRealm ?? server.DefaultRealm ?? "master";
            }
            else
            {
                _context.CurrentRealm = null;
            }

            if (notifyChange)
            {
                ContextChanged?.Invoke();
            }
        }

        /// <summary>
        /// Select a server by ID
        /// </summary>
        public async Task<bool> SelectServerAsync(string serverId)
        {
            var server = await _serverRegistry.GetServerAsync(serverId);
            if (server == null) return false;

            await SelectServerAsync(server);
            return true;
        }

        /// <summary>
        /// Select a realm (Keycloak only)
        /// </summary>
        public async Task SelectRealmAsync(string realm)
        {
            // Also throws when no server is selected, since a null Type never equals Keycloak.
            if (_context.CurrentServer?.Type != ServerType.Keycloak)
            {
                throw new InvalidOperationException("Cannot select realm for non-Keycloak server.");
            }

            _context.CurrentRealm = realm;
            // Changing realm drops the selected client, as changing server does.
            _context.CurrentClient = null;

            if (_context.CurrentServer != null)
            {
                await _storage.SetLastSelectedRealmAsync(_context.CurrentServer.Id, realm);
            }

            ContextChanged?.Invoke();
        }

        /// <summary>
        /// Select a client
        /// </summary>
        public void SelectClient(string clientId)
        {
            _context.CurrentClient = clientId;
            ContextChanged?.Invoke();
        }

        /// <summary>
        /// Clear current context selection
        /// </summary>
        public async Task ClearSelectionAsync()
        {
            // Replaces the context object, so a reference taken earlier from Context keeps the old
            // selection. Remembered realms stay in storage.
            _context = new AdminContext();
            await _storage.SetLastSelectedServerIdAsync(null);
            ContextChanged?.Invoke();
        }

        /// <summary>
        /// Refresh current server configuration from storage
        /// </summary>
        public async Task RefreshCurrentServerAsync()
        {
            if (_context.CurrentServer == null) return;

            // Reloads the server under the same id and keeps the realm and client. If the registry
            // no longer has it, the whole selection is cleared.
            var server = await _serverRegistry.GetServerAsync(_context.CurrentServer.Id);
            if (server != null)
            {
                _context.CurrentServer = server;
                ContextChanged?.Invoke();
            }
            else
            {
                // Server was deleted, clear selection
                await ClearSelectionAsync();
            }
        }
    }
}
