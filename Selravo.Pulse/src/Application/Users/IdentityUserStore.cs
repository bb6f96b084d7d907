/*
 * Adapts the Pulse user repository to ASP.NET Core Identity's user, password, claim and
 * external-login store contracts. Reads and writes go through pulse.Users. Lookups by name or
 * login load the whole user list and filter it in memory. Normalized names are never stored: they
 * are recomputed from Username with the injected normalizer. Duplicate names, repository failures
 * on create and last-administrator deletes come back as failed IdentityResult values, while claim
 * edits throw.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;

using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Users;

namespace Selravo.Pulse.Application.Users;

public class IdentityUserStore : IUserStore<User>, IUserPasswordStore<User>, IUserClaimStore<User>, IUserLoginStore<User>
{
	private IPulse pulse;
	private ILookupNormalizer lookupNormalizer;
    /// <summary>
    /// Used only by GetLoginsAsync to attach display names to a user's external logins.
    /// </summary>
    private IAuthenticationSchemeProvider schemes;

    private const string Entity = "User";

	public IdentityUserStore(IPulse pulse,	ILookupNormalizer lookupNormalizer, IAuthenticationSchemeProvider schemes)
	{
		this.pulse = pulse;
		this.lookupNormalizer = lookupNormalizer;
        this.schemes = schemes;
    }

    public Task<string?> GetUserIdAsync(User user, CancellationToken cancellationToken)
    {
		return Task.FromResult(user.Id);
    }

	public Task<string?> GetUserNameAsync(User user, CancellationToken cancellationToken)
	{
		return Task.FromResult(user.Username);
	}

	public Task SetUserNameAsync(User user, string? userName, CancellationToken cancellationToken)
	{
		user.Username = userName;

		return Task.CompletedTask;
	}

	public Task<string?> GetNormalizedUserNameAsync(User user, CancellationToken cancellationToken)
    {
		// Computed on every call from Username, so it always matches the current name.
		return Task.FromResult(lookupNormalizer.NormalizeName(user.Username));
    }

	/// <summary>
	/// The value is discarded, because GetNormalizedUserNameAsync and FindByNameAsync derive the
	/// normalized form themselves.
	/// </summary>
	public Task SetNormalizedUserNameAsync(User user, string? normalizedName, CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}

	public async Task<IdentityResult> CreateAsync(User user, CancellationToken cancellationToken)
	{
		List<User>? users = await pulse.Users.GetAllAsync();
		// Stored names are trimmed and compared without case, but the incoming name is not
		// trimmed. For example, a stored " Alice " blocks "alice". A stored null name counts as a
		// duplicate only when the new name is also null.
		if (users != null && users.Any(storedUser => storedUser.Username?.Trim().Equals(user.Username, StringComparison.OrdinalIgnoreCase) ??  user.Username == null))
		{
			Error error = Error.EntityNotCreated(Entity, user.Username ?? "", "The username already exists.");
			return IdentityResult.Failed(new IdentityError() { Code = error.Key, Description = error.Message });
		}

		// Any exception from the repository becomes a failed result carrying its message, instead
		// of propagating.
		try
		{
			await pulse.Users.AddAsync(user);
		}
		catch (Exception ex)
		{
			Error error = Error.EntityNotCreated(Entity, user.Username ?? "" , ex.Message);
			return IdentityResult.Failed(new IdentityError() { Code = error.Key, Description = error.Message });
		}

		return IdentityResult.Success;
	}

	public async Task<IdentityResult> UpdateAsync(User user, CancellationToken cancellationToken)
	{
		// Always reports success. Any exception from the repository propagates to the caller.
		await pulse.Users.UpdateAsync(user);

		return IdentityResult.Success;
	}

	public async Task<IdentityResult> DeleteAsync(User user, CancellationToken cancellationToken)
	{
		// Non-administrators are deleted without further checks.
		if (!user.IsAdministrator)
		{
            await pulse.Users.DeleteAsync(user.Id);

            return IdentityResult.Success;
        }

		// If the user IsAdministrator we shall not allow the user to be deleted if it is the last administrator
		List<User>? users = await pulse.Users.GetAllAsync();
		// The count includes the user being deleted. With two administrators it is 2 and deletion
		// proceeds; a sole administrator gives 1 and is refused.
		if (users.Count(a => a.IsAdministrator) <= 1)
		{
			Error error = Error.EntityNotDeleted(Entity, user.Username ?? "", "Cannot delete the last remaining administrator");
			return IdentityResult.Failed(new IdentityError() { Code = error.Key, Description = error.Message });
		}

        await pulse.Users.DeleteAsync(user.Id);

        return IdentityResult.Success;
	}
    public async Task<User?> FindByIdAsync(string userId, CancellationToken cancellationToken)
    {
		User? user = await pulse.Users.GetAsync(userId);

    	return user;
    }

    public async Task<User?> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
    {
        List<User>? users = await pulse.Users.GetAllAsync();

		// Each stored name is normalized and compared with the already-normalized argument; the
		// first match wins.
		return users.FirstOrDefault(user => lookupNormalizer.NormalizeName(user.Username) == normalizedUserName);
	}

    public void Dispose()
    {
		// Nothing to do
	}

    public Task SetPasswordHashAsync(User user, string? passwordHash, CancellationToken cancellationToken)
    {
        // A null hash is rejected, so this path cannot clear a password.
        if (passwordHash == null)
        {
            throw new ArgumentNullException(nameof(passwordHash));
        }

        user.Password = passwordHash;

        return Task.CompletedTask;
    }

    public Task<string?> GetPasswordHashAsync(User user, CancellationToken cancellationToken)
    {
        return Task.FromResult(user.Password);
    }

    public Task<bool> HasPasswordAsync(User user, CancellationToken cancellationToken)
    {
        return Task.FromResult(user.Password != null);
    }

    public Task<IList<Claim>> GetClaimsAsync(User user, CancellationToken cancellationToken)
    {
		// Claims are built from user fields on each call rather than stored. The name claim is
		// first name, a space, then last name.
		List<Claim> claims = [ new Claim("sub", user.Id), new Claim("name", user.Firstname + " " + user.Lastname)];
        if (user.IsAdministrator)
        {
            // Uses the standard role claim type, so role checks see administrators.
            claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "pulse:administrator"));
        }

		return Task.FromResult((IList<Claim>)claims);
    }

    public Task AddClaimsAsync(User user, IEnumerable<Claim> claims, CancellationToken cancellationToken)
    {
        // Claims are derived from user fields, so they cannot be edited here.
        throw new NotSupportedException();
    }

    public Task ReplaceClaimAsync(User user, Claim claim, Claim newClaim, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task RemoveClaimsAsync(User user, IEnumerable<Claim> claims, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task<IList<User>> GetUsersForClaimAsync(Claim claim, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public Task AddLoginAsync(User user, UserLoginInfo login, CancellationToken cancellationToken)
    {
        // Only changes the in-memory list. The store saves nothing here; the change persists once
        // the user is passed to UpdateAsync.
        user.ExternalLogins.Add(new User.ExternalLogin(login.LoginProvider, login.ProviderKey));
        return Task.CompletedTask;
    }

    public Task RemoveLoginAsync(User user, string loginProvider, string providerKey, CancellationToken cancellationToken)
    {
        var externalLogin = new User.ExternalLogin(loginProvider, providerKey);
        // Removes every entry equal to the provider and key pair.
        user.ExternalLogins.RemoveAll(login => login == externalLogin);
        return Task.CompletedTask;
    }

    public async Task<IList<UserLoginInfo>> GetLoginsAsync(User user, CancellationToken cancellationToken)
    {
        IEnumerable<AuthenticationScheme> allLogins = await schemes.GetAllSchemesAsync();

        // Maps scheme names to display names, dropping schemes that have no display name.
        Dictionary<string, string> allAuths = allLogins
            .Where(auth => !string.IsNullOrEmpty(auth.DisplayName))
            .ToDictionary(login => login.Name, login => login.DisplayName!);

        // A login whose provider has no matching display-named scheme gets a null display name.
        return [.. user.ExternalLogins.Select(login => new UserLoginInfo(login.Provider, login.Key, allAuths.TryGetValue(login.Provider, out string? dn) ? dn : null))];
    }

    public async Task<User?> FindByLoginAsync(string loginProvider, string providerKey, CancellationToken cancellationToken)
    {
        var externalLogin = new User.ExternalLogin(loginProvider, providerKey);

        List<User>? users = await pulse.Users.GetAllAsync();

        // Scans all users and returns the first whose login list contains the pair.
        return users.FirstOrDefault(user => user.ExternalLogins.Contains(externalLogin));
    }
}
