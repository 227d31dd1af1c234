/*
 * Keeps users, roles, groups, memberships and passwords in memory and answers every admin call
 * from those lists, so a Mock server behaves like a real one without network traffic. The
 * constructor seeds users from the given list or the demo users. It adds one role per distinct
 * role name and builds the group tree from each user's group paths through EnsureGroup. Membership
 * is kept apart from the groups in _members, keyed by group ID. Reads return copies, so editing a
 * result never changes stored objects. Writes change stored objects in place and report missing
 * IDs and name clashes as AdminProviderException.
 */
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.Identity.Admin.Providers;

/// <summary>
/// In-memory admin provider for Mock servers, seeded from the Builtin demo users
/// (their roles and group paths become the roles and groups).
/// </summary>
public class BuiltinAdminProvider : IAdminProvider
{
    private readonly AdminServer _server;
    private readonly List<AdminUser> _users = [];
    private readonly List<AdminRole> _roles = [];
    private readonly List<AdminGroup> _groups = [];
    /// <summary>
    /// Member user IDs per group ID; the set makes adding the same user twice a no-op. Every group
    /// gets an entry when it is created, so lookups can index it directly.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _members = new();
    /// <summary>
    /// Password and temporary flag per user ID, replaced by each reset and dropped when the user is
    /// deleted.
    /// </summary>
    private readonly Dictionary<string, (string Password, bool Temporary)> _passwords = new();

    public BuiltinAdminProvider(AdminServer server, IEnumerable<BuiltinUser>? users)
    {
        _server = server;
        // A null list means the demo users; an empty list leaves the provider with no users, roles
        // or groups.
        foreach (var user in users ?? DemoUsers.GetAll())
        {
            // Roles is a fresh list, so later role edits on this user don't reach the seed object.
            _users.Add(new AdminUser
            {
                Id = user.UserId,
                Username = user.UserId,
                Email = user.Email,
                DisplayName = user.DisplayName,
                AvatarUrl = user.AvatarUrl,
                Roles = [.. user.Roles]
            });
            // Adds each role name only the first time it is seen, with the name also serving as ID
            // and display name; two users holding the same role yield one role.
            foreach (var role in user.Roles.Where(r => _roles.All(x => x.Name != r)))
            {
                _roles.Add(new AdminRole { Id = role, Name = role, DisplayName = role });
            }
            foreach (var path in user.Groups)
            {
                // Trailing slashes are trimmed so "/staff/" and "/staff" map to the same group;
                // EnsureGroup creates any missing ancestors and returns the ID whose member set
                // gets the user.
                _members[EnsureGroup(path.TrimEnd('/'))].Add(user.UserId);
            }
        }
    }

    public ServerType SupportedType => ServerType.Mock;
    public AdminServer Server => _server;

    // ==================== Users ====================

    public Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query)
    {
        var users = _users.AsEnumerable();
        if (!string.IsNullOrEmpty(query.Search))
        {
            // Search matches a case-insensitive substring of any of six fields; null fields never
            // match.
            users = users.Where(u => new[] { u.Id, u.Username, u.Email, u.DisplayName, u.FirstName, u.LastName }
                .Any(v => v?.Contains(query.Search, StringComparison.OrdinalIgnoreCase) == true));
        }
        if (query.Enabled.HasValue)
        {
            users = users.Where(u => u.Enabled == query.Enabled.Value);
        }

        // Filtering and sorting happen before paging, so TotalCount counts all matches: with 45
        // matches, Page 2 and PageSize 20 skip 40 and return the last 5.
        var matching = Sort(users, query).ToList();
        return Task.FromResult(new PagedResult<AdminUser>
        {
            Items = matching.Skip(query.Page * query.PageSize).Take(query.PageSize).Select(Copy).ToList(),
            TotalCount = matching.Count,
            Page = query.Page,
            PageSize = query.PageSize
        });
    }

    /// <summary>
    /// Returns a copy, or null for an unknown ID, rather than throwing like FindUser.
    /// </summary>
    public Task<AdminUser?> GetUserAsync(string userId) =>
        Task.FromResult(_users.FirstOrDefault(u => u.Id == userId) is { } user ? Copy(user) : null);

    public Task<string?> CreateUserAsync(AdminUser user)
    {
        // An empty ID gets a new 32-character hex GUID; a missing username falls back to the ID.
        var id = string.IsNullOrEmpty(user.Id) ? Guid.NewGuid().ToString("N") : user.Id;
        var username = user.Username ?? id;
        // A clash on either the ID or the username is refused, which keeps both unique across
        // users.
        if (_users.Any(u => u.Id == id || u.Username == username))
        {
            throw new AdminProviderException($"User '{username}' already exists", System.Net.HttpStatusCode.Conflict);
        }

        // Stores a copy, so later edits to the caller's object don't change the stored user.
        var created = Copy(user);
        created.Id = id;
        created.Username = username;
        created.CreatedAt = DateTimeOffset.UtcNow;
        _users.Add(created);
        return Task.FromResult<string?>(id);
    }

    public Task UpdateUserAsync(string userId, AdminUser user)
    {
        // Username, roles, ID, creation time and metadata are kept; the other profile fields and
        // the attributes are replaced by the given values.
        var existing = FindUser(userId);
        existing.Email = user.Email;
        existing.FirstName = user.FirstName;
        existing.LastName = user.LastName;
        existing.DisplayName = user.DisplayName;
        existing.AvatarUrl = user.AvatarUrl;
        existing.Enabled = user.Enabled;
        existing.EmailVerified = user.EmailVerified;
        existing.Attributes = user.Attributes.ToDictionary(a => a.Key, a => a.Value.ToList());
        existing.UpdatedAt = DateTimeOffset.UtcNow;
        return Task.CompletedTask;
    }

    public Task DeleteUserAsync(string userId)
    {
        // FindUser throws NotFound before anything is removed. Roles go with the user object, but
        // memberships must be cleared from every group's set.
        _users.Remove(FindUser(userId));
        _passwords.Remove(userId);
        foreach (var members in _members.Values)
        {
            members.Remove(userId);
        }
        return Task.CompletedTask;
    }

    public Task ResetPasswordAsync(string userId, string newPassword, bool temporary = false)
    {
        // Keyed by the stored ID once FindUser confirms the user exists; a later reset replaces
        // the pair.
        _passwords[FindUser(userId).Id] = (newPassword, temporary);
        return Task.CompletedTask;
    }

    public Task SetUserEnabledAsync(string userId, bool enabled)
    {
        FindUser(userId).Enabled = enabled;
        return Task.CompletedTask;
    }

    // ==================== Roles ====================

    public Task<List<AdminRole>> GetRolesAsync() => Task.FromResult(_roles.Select(Copy).ToList());

    public Task<AdminRole?> GetRoleAsync(string roleId) =>
        Task.FromResult(_roles.FirstOrDefault(r => r.Id == roleId) is { } role ? Copy(role) : null);

    public Task CreateRoleAsync(AdminRole role)
    {
        // Role names must be unique. The new role's ID is its name, which keeps ID lookups in step
        // with the name lists held by users and groups.
        if (_roles.Any(r => r.Name == role.Name))
        {
            throw new AdminProviderException($"Role '{role.Name}' already exists", System.Net.HttpStatusCode.Conflict);
        }

        var created = Copy(role);
        created.Id = role.Name;
        created.CreatedAt = DateTime.UtcNow;
        _roles.Add(created);
        return Task.CompletedTask;
    }

    public Task UpdateRoleAsync(string roleId, AdminRole role)
    {
        var existing = FindRole(roleId);
        existing.DisplayName = role.DisplayName;
        existing.Description = role.Description;
        existing.Permissions = [.. role.Permissions];
        existing.UpdatedAt = DateTime.UtcNow;
        return Task.CompletedTask;
    }

    public Task DeleteRoleAsync(string roleId)
    {
        var role = FindRole(roleId);
        _roles.Remove(role);
        // Users and groups hold role names, so the deleted name is removed from every holder's
        // list.
        foreach (var holder in _users.Select(u => u.Roles).Concat(_groups.Select(g => g.Roles)))
        {
            holder.Remove(role.Name);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Role names held by the user that match no stored role are left out of the result.
    /// </summary>
    public Task<List<AdminRole>> GetUserRolesAsync(string userId) => Task.FromResult(RolesNamed(FindUser(userId).Roles));

    public Task AssignUserRolesAsync(string userId, List<string> roleIds) => AddRoles(FindUser(userId).Roles, roleIds);

    public Task RemoveUserRolesAsync(string userId, List<string> roleIds) => RemoveRoles(FindUser(userId).Roles, roleIds);

    // ==================== Groups ====================

    public Task<List<AdminGroup>> GetGroupsAsync() =>
        Task.FromResult(_groups.Select(Copy).OrderBy(g => g.Path, StringComparer.Ordinal).ToList());

    public Task<AdminGroup?> GetGroupAsync(string groupId) =>
        Task.FromResult(_groups.FirstOrDefault(g => g.Id == groupId) is { } group ? Copy(group) : null);

    public Task<List<AdminGroup>> GetGroupChildrenAsync(string groupId)
    {
        var parent = FindGroup(groupId);
        // Only direct children, matched by ParentId.
        return Task.FromResult(_groups.Where(g => g.ParentId == parent.Id).Select(Copy).ToList());
    }

    public Task<string?> CreateGroupAsync(AdminGroup group, string? parentId = null)
    {
        // A given parent must exist, else NotFound is thrown; a null parent makes a top-level
        // group.
        if (parentId != null)
        {
            FindGroup(parentId);
        }
        // Names are unique only among siblings, so "/a/x" and "/b/x" can both exist.
        if (_groups.Any(g => g.ParentId == parentId && g.Name == group.Name))
        {
            throw new AdminProviderException($"Group '{group.Name}' already exists", System.Net.HttpStatusCode.Conflict);
        }

        var created = new AdminGroup
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = group.Name,
            ParentId = parentId,
            Attributes = group.Attributes.ToDictionary(a => a.Key, a => a.Value.ToList())
        };
        _groups.Add(created);
        // Every group needs a member set, because member queries index _members without checking.
        _members[created.Id] = [];
        return Task.FromResult<string?>(created.Id);
    }

    public Task UpdateGroupAsync(string groupId, AdminGroup group)
    {
        var existing = FindGroup(groupId);
        // Renaming also changes the paths of all descendants, since PathOf rebuilds paths from
        // names.
        existing.Name = group.Name;
        existing.Attributes = group.Attributes.ToDictionary(a => a.Key, a => a.Value.ToList());
        return Task.CompletedTask;
    }

    public Task DeleteGroupAsync(string groupId)
    {
        var group = FindGroup(groupId);
        // Children are deleted first, depth-first. ToList snapshots them because each nested call
        // removes from _groups while this loop runs. The nested tasks complete synchronously, so
        // nothing needs awaiting.
        foreach (var child in _groups.Where(g => g.ParentId == group.Id).ToList())
        {
            DeleteGroupAsync(child.Id);
        }
        _groups.Remove(group);
        // Dropping the member set ends the group's memberships; the users themselves are
        // untouched.
        _members.Remove(group.Id);
        return Task.CompletedTask;
    }

    public Task<List<AdminUser>> GetGroupMembersAsync(string groupId)
    {
        var members = _members[FindGroup(groupId).Id];
        return Task.FromResult(_users.Where(u => members.Contains(u.Id)).Select(Copy).ToList());
    }

    public Task AddUserToGroupAsync(string groupId, string userId)
    {
        // Both IDs are checked first; adding a user who is already a member changes nothing.
        _members[FindGroup(groupId).Id].Add(FindUser(userId).Id);
        return Task.CompletedTask;
    }

    public Task RemoveUserFromGroupAsync(string groupId, string userId)
    {
        _members[FindGroup(groupId).Id].Remove(FindUser(userId).Id);
        return Task.CompletedTask;
    }

    public Task<List<AdminRole>> GetGroupRolesAsync(string groupId) => Task.FromResult(RolesNamed(FindGroup(groupId).Roles));

    public Task AssignGroupRolesAsync(string groupId, List<string> roleIds) => AddRoles(FindGroup(groupId).Roles, roleIds);

    public Task RemoveGroupRolesAsync(string groupId, List<string> roleIds) => RemoveRoles(FindGroup(groupId).Roles, roleIds);

    // ==================== Helpers ====================

    /// <summary>
    /// Orders users by the query's sort field (username, email, displayName, firstName, lastName, createdAt);
    /// other fields leave the order as it is.
    /// </summary>
    internal static IEnumerable<AdminUser> Sort(IEnumerable<AdminUser> users, UserQuery query)
    {
        // SortBy is matched case-insensitively, with "name" as an alias for the display name; keys
        // are compared as objects, so null values come first when ascending.
        Func<AdminUser, object?>? key = query.SortBy?.ToLowerInvariant() switch
        {
            "username" => u => u.Username,
            "email" => u => u.Email,
            "displayname" or "name" => u => u.DisplayName,
            "firstname" => u => u.FirstName,
            "lastname" => u => u.LastName,
            "createdat" => u => u.CreatedAt,
            _ => null
        };
        // A missing or unknown sort field returns the sequence in its current order.
        if (key == null)
        {
            return users;
        }
        return query.SortDescending ? users.OrderByDescending(key) : users.OrderBy(key);
    }

    private string EnsureGroup(string path)
    {
        // Looks a group up by its full path, so calling this again for an existing path returns
        // the same ID.
        var existing = _groups.FirstOrDefault(g => PathOf(g) == path);
        if (existing != null)
        {
            return existing.Id;
        }

        // For "/staff/dev", cut is 6: the name is "dev" and the parent comes from
        // EnsureGroup("/staff"), where cut is 0, giving a top-level "staff" with no parent.
        var cut = path.LastIndexOf('/');
        var group = new AdminGroup
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = path[(cut + 1)..],
            ParentId = cut > 0 ? EnsureGroup(path[..cut]) : null
        };
        _groups.Add(group);
        _members[group.Id] = [];
        return group.Id;
    }

    /// <summary>
    /// Builds the path by walking ParentId up to the root: a top-level group "staff" gives
    /// "/staff", its child "dev" gives "/staff/dev".
    /// </summary>
    private string PathOf(AdminGroup group) =>
        (group.ParentId == null ? "" : PathOf(FindGroup(group.ParentId))) + "/" + group.Name;

    private AdminUser FindUser(string userId) =>
        _users.FirstOrDefault(u => u.Id == userId) ?? throw NotFound("User", userId);

    private AdminRole FindRole(string roleId) =>
        _roles.FirstOrDefault(r => r.Id == roleId) ?? throw NotFound("Role", roleId);

    private AdminGroup FindGroup(string groupId) =>
        _groups.FirstOrDefault(g => g.Id == groupId) ?? throw NotFound("Group", groupId);

    private static AdminProviderException NotFound(string kind, string id) =>
        new($"{kind} '{id}' not found", System.Net.HttpStatusCode.NotFound);

    private List<AdminRole> RolesNamed(List<string> names) =>
        _roles.Where(r => names.Contains(r.Name)).Select(Copy).ToList();

    private Task AddRoles(List<string> holder, List<string> roleIds)
    {
        // ToList runs every FindRole before AddRange, so one unknown ID throws NotFound and leaves
        // the list unchanged; Except skips names already held and repeated IDs.
        holder.AddRange(roleIds.Select(id => FindRole(id).Name).Except(holder).ToList());
        return Task.CompletedTask;
    }

    private Task RemoveRoles(List<string> holder, List<string> roleIds)
    {
        // The set is built in full before RemoveAll runs, so an unknown ID throws before anything
        // is removed.
        holder.RemoveAll(roleIds.Select(id => FindRole(id).Name).ToHashSet().Contains);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the role list and both dictionaries, so the copy and the stored user share no
    /// collection.
    /// </summary>
    private static AdminUser Copy(AdminUser user) => new()
    {
        Id = user.Id,
        Username = user.Username,
        Email = user.Email,
        FirstName = user.FirstName,
        LastName = user.LastName,
        DisplayName = user.DisplayName,
        AvatarUrl = user.AvatarUrl,
        Enabled = user.Enabled,
        EmailVerified = user.EmailVerified,
        CreatedAt = user.CreatedAt,
        UpdatedAt = user.UpdatedAt,
        Roles = [.. user.Roles],
        Attributes = user.Attributes.ToDictionary(a => a.Key, a => a.Value.ToList()),
        Metadata = new(user.Metadata)
    };

    private static AdminRole Copy(AdminRole role) => new()
    {
        Id = role.Id,
        Name = role.Name,
        DisplayName = role.DisplayName,
        Description = role.Description,
        Permissions = [.. role.Permissions],
        IsSystem = role.IsSystem,
        CreatedAt = role.CreatedAt,
        UpdatedAt = role.UpdatedAt
    };

    /// <summary>
    /// Needs instance state, unlike the other copies: Path, SubGroupCount and MemberCount are
    /// computed from the current groups and member sets rather than stored.
    /// </summary>
    private AdminGroup Copy(AdminGroup group) => new()
    {
        Id = group.Id,
        Name = group.Name,
        Path = PathOf(group),
        ParentId = group.ParentId,
        SubGroupCount = _groups.Count(g => g.ParentId == group.Id),
        Roles = [.. group.Roles],
        MemberCount = _members[group.Id].Count,
        Attributes = group.Attributes.ToDictionary(a => a.Key, a => a.Value.ToList())
    };
}
