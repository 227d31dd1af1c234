using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Mock;

/// <summary>
/// Mock implementation of IIdentityService for testing and demo purposes.
/// Provides a simulated authentication experience without requiring a real IdP.
/// </summary>
public class MockIdentityService : IIdentityService
{
    /// <summary>
    /// Only the user id is persisted. On restore the full user is looked up again from the options
    /// or the demo list.
    /// </summary>
    private const string STORAGE_KEY_USER_ID = "mock_logged_in_user";
    
    private readonly MockIdentityOptions _options;
    private readonly MockCurrentUser _currentUser;
    private readonly IIdentityStorage? _storage;
    private MockUser? _loggedInUser;
    private string? _accessToken;
    private bool _isLoggingIn;
    private bool _isInitialized;
    
    public MockIdentityService(
        MockIdentityOptions options,
        MockCurrentUser currentUser,
        IIdentityStorage? storage = null)
    {
        _options = options;
        _currentUser = currentUser;
        // Storage is assigned before the auto-login below, so the default user's id is persisted
        // whenever storage is present.
        _storage = storage;
        
        // Auto-login with default user if configured
        if (_options.DefaultUser != null)
        {
            // Fire-and-forget during DI construction
            _ = LoginAsAsync(_options.DefaultUser);
        }
    }
    
    /// <summary>
    /// Initializes the service by restoring the saved session from storage.
    /// Must be called after DI resolution to restore the user session.
    /// </summary>
    public async Task InitializeAsync()
    {
        Console.WriteLine($"[BrinoRex.Identity] InitializeAsync called: _isInitialized={_isInitialized}, _storage={(_storage != null ? "yes" : "null")}");
        
        // Runs at most once per instance. Without storage the flag stays false and nothing is
        // restored.
        if (_isInitialized || _storage == null) 
        {
            Console.WriteLine("[BrinoRex.Identity] InitializeAsync early return: already initialized or no storage");
            return;
        }
        
        // Set before the first await, so a second call made while the read is pending returns
        // early instead of restoring twice.
        _isInitialized = true;
        
        try
        {
            // Check for saved user session
            var userId = await _storage.GetAsync<string>(STORAGE_KEY_USER_ID);
            Console.WriteLine($"[BrinoRex.Identity] InitializeAsync userId from storage: '{userId}'");
            
            if (!string.IsNullOrEmpty(userId))
            {
                // Configured users take precedence over the built-in demo list, and ids compare
                // case-insensitively. The same lookup is used in LoginAsAsync(string).
                var user = _options.Users.FirstOrDefault(u => 
                    u.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase)) ??
                    DemoUsers.GetById(userId);
                
                Console.WriteLine($"[BrinoRex.Identity] InitializeAsync found user: {user?.DisplayName ?? "null"}");
                    
                if (user != null)
                {
                    _loggedInUser = user;
                    _accessToken = GenerateAccessToken(user);
                    // A restore raises Changed through SetUser but not UserLoggedIn, and it does
                    // not write storage again.
                    _currentUser.SetUser(user, true);
                    Console.WriteLine($"[BrinoRex.Identity] Mock user restored from storage: {user.DisplayName}");
                }
            }
        }
        catch (Exception ex)
        {
            // After a storage failure the service stays logged out. Initialization is not retried
            // because the flag is already set.
            Console.WriteLine($"[BrinoRex.Identity] InitializeAsync error: {ex.Message}");
            // Storage error, continue without saved session
        }
    }
    
    public ICurrentUser CurrentUser => _currentUser;
    public bool IsLoggingIn => _isLoggingIn;
    /// <summary>
    /// Clearing only the token, as SimulateTokenExpiration does, makes the session invalid while
    /// the user stays set.
    /// </summary>
    public bool IsSessionValid => _loggedInUser != null && _accessToken != null;

    public event Action<ICurrentUser>? UserLoggedIn;
    public event Action? UserLoggedOut;
    public event Action? SessionExpired;

    /// <summary>
    /// Mock login - logs in the first available user.
    /// Real apps should redirect to IdP; mock just logs in immediately.
    /// </summary>
    public async Task LoginAsync(string? returnUrl = null, string? provider = null)
    {
        _isLoggingIn = true;
        
        try
        {
            // Auto-login with first user if demo login is enabled
            if (_options.EnableDemoLogin && _options.Users.Count > 0)
            {
                // When demo login is disabled or no users are configured, this returns without
                // logging anyone in.
                await LoginAsAsync(_options.Users[0]);
            }
        }
        finally
        {
            _isLoggingIn = false;
        }
    }

    public async Task<bool> CheckSessionAsync()
    {
        // Restores a saved session on the first call; later calls skip straight to the check.
        await InitializeAsync();
        return IsSessionValid;
    }

    public async Task LogoutAsync(string? returnUrl = null)
    {
        // In-memory state is cleared and Changed is raised before the storage removal is awaited.
        _loggedInUser = null;
        _accessToken = null;
        _currentUser.Clear();
        
        // Clear from storage
        if (_storage != null)
        {
            await _storage.RemoveAsync(STORAGE_KEY_USER_ID);
        }
        
        UserLoggedOut?.Invoke();
    }

    public Task<bool> RefreshTokenAsync()
    {
        // Mock: always refresh if user is logged in
        if (_loggedInUser != null)
        {
            // The token embeds the current Unix seconds, so a refresh at least a second later
            // yields a different string.
            _accessToken = GenerateAccessToken(_loggedInUser);
            return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    public Task<string?> GetAccessTokenAsync()
    {
        return Task.FromResult(_accessToken);
    }

    /// <summary>
    /// Mock-specific: Log in as a specific user (for demo/testing).
    /// </summary>
    public async Task LoginAsAsync(MockUser user)
    {
        // Order matters: state and Changed first, then storage, then UserLoggedIn. UserLoggedIn
        // subscribers therefore always see a populated CurrentUser.
        _loggedInUser = user;
        _accessToken = GenerateAccessToken(user);
        _currentUser.SetUser(user);
        
        // Persist to storage
        if (_storage != null)
        {
            await _storage.SetAsync(STORAGE_KEY_USER_ID, user.UserId);
        }
        
        UserLoggedIn?.Invoke(_currentUser);
    }

    /// <summary>
    /// Mock-specific: Log in as a user by ID.
    /// </summary>
    public Task LoginAsAsync(string userId)
    {
        var user = _options.Users.FirstOrDefault(u => 
            u.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase)) ??
            DemoUsers.GetById(userId);
        
        if (user != null)
        {
            return LoginAsAsync(user);
        }
        
        // This method is not async, so an unknown id throws at the call itself rather than
        // returning a faulted task.
        throw new InvalidOperationException($"User '{userId}' not found in demo users.");
    }

    /// <summary>
    /// Mock-specific: Simulate token expiration.
    /// </summary>
    public void SimulateTokenExpiration()
    {
        // The user stays logged in; RefreshTokenAsync can issue a new token afterwards.
        _accessToken = null;
        SessionExpired?.Invoke();
    }

    /// <summary>
    /// Gets available demo users.
    /// </summary>
    public IReadOnlyList<MockUser> GetAvailableUsers() => _options.Users;

    /// <summary>
    /// Notifies that the current user has changed (for mock role/tenant switching).
    /// </summary>
    public void NotifyUserChanged()
    {
        // Nothing is raised while no one is logged in.
        if (_loggedInUser != null)
        {
            _currentUser.NotifyChanged();
        }
    }

    private string GenerateAccessToken(MockUser user)
    {
        // Create a fake JWT-like token (not real, just for testing)
        var payload = $"{user.UserId}:{user.DisplayName}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        // For user "admin" named "Admin" at 1700000000 seconds, the payload
        // "admin:Admin:1700000000" is Base64-encoded and placed between "mock." and ".signature".
        var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload));
        return $"mock.{base64}.signature";
    }
}
