/*
 * Maps users to and from UserEnt and adds user-specific operations on the inherited _entities map.
 * Deletion is soft: the record stays under its id with its personal fields blanked and Status set
 * to Deleted. Count ignores such records along with any other non-active user. MigrateAsync fills
 * in a missing Username from the user's id, and external logins are converted between the domain
 * ExternalLogin type and the nested ExternalLoginEnt record struct.
 */
using MessagePack;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Selravo.Core.Storage.Mpac;
using Selravo.Pulse.Domain.Users;

namespace Selravo.Pulse.Storage;

public class UserStorage(MpacStorageOptions options) : EntityStorage<User, UserEnt, string>(options)
{
	protected override User ToDomain(string id, UserEnt entity)
	{
		return new User
		{
			Id = id,
			Username = entity.Username,
			Firstname = entity.Firstname,
			Lastname = entity.Lastname,
			Password = entity.Password,
			ExternalLogins = entity.ExternalLogins?.Select(login => new User.ExternalLogin(login.Provider, login.Key))
				.ToList() ?? [],
			IsAdministrator = entity.IsAdministrator,
			Status = entity.Status,
			CreatedAt = entity.CreatedAt
		};
	}

	protected override UserEnt ToEntity(User domain)
	{
		var entity = new UserEnt();

		entity.Username = domain.Username;
		entity.Firstname = domain.Firstname;
		entity.Lastname = domain.Lastname;
		entity.Password = domain.Password;
		// A null domain list stays null here and becomes an empty list again on the next read.
		entity.ExternalLogins = domain.ExternalLogins?.Select(login => new UserEnt.ExternalLoginEnt(login.Provider, login.Key))
			.ToArray();
		entity.IsAdministrator = domain.IsAdministrator;
		entity.Status = domain.Status;
		entity.CreatedAt = domain.CreatedAt;

		return entity;
	}

	public Int32 Count
	{
		get
		{
			// Only Active users are counted; deleted users and any other status are excluded even
			// though they remain stored.
			return _entities.Count(e => e.Value.Status == User.UserStatus.Active);
		}
	}

	public async Task<User> DeleteAsync(string id)
	{
		// The entity is a struct, so these edits change a local copy; the copy is written back
		// to _entities before saving.
		if (_entities.TryGetValue(id, out var entity))
		{
			entity.Username = "";
			entity.Firstname = "";
			entity.Lastname = "";
			entity.Password = "";
			entity.IsAdministrator = false;
			entity.ExternalLogins = Array.Empty<UserEnt.ExternalLoginEnt>();
			entity.Status = User.UserStatus.Deleted;
			_entities[id] = entity;
			await base.SaveAsync();
			_logger.LogInformation("{Component}: {Id} marked as deleted.", _file, id);
			// CreatedAt and the id survive the delete, so the returned User still identifies the
			// record.
			return ToDomain(id, entity);
		}
		else
		{
			// An unknown id raises a plain Exception. Deleting the same id a second time succeeds
			// again, because the blanked record is still present.
			throw new Exception(_file + ": Failed to delete entity. " + id + " not found.");
		}
	}

	protected override async Task<bool> MigrateAsync()
	{
		var saveRequired = false;
		// Works on the domain objects returned by GetAllAsync, then writes each changed user back
		// into _entities through ToEntity.
		var entites = await base.GetAllAsync();

		foreach (var user in entites)
		{
			if (user.Username == null)
			{
				// For example, a record stored under id "u1" with no Username gets the Username
				// "u1".
				user.Username = user.Id;
				_entities[user.Id] = ToEntity(user);
				saveRequired = true;
			}
		}

		// The return value reports whether any entry was rewritten. It is false when every user
		// already had a Username.
		return saveRequired;
	}
}

[MessagePackObject]
public struct UserEnt
{
	[Key(0)]
	public string Firstname { get; set; }

	[Key(1)]
	public string Lastname { get; set; }

	[Key(2)]
	public string Password { get; set; }

	[Key(3)]
	public bool IsAdministrator { get; set; }

	[Key(4)]
	public User.UserStatus Status { get; set; }

	[Key(5)]
	public DateTime CreatedAt { get; set; }

	/// <summary>
	/// Username sits at key 6, after the other fields; keys are positional, so it cannot move
	/// without breaking stored data.
	/// </summary>
	[Key(6)]
	public string Username { get; set; }

	[Key(7)]
	public ExternalLoginEnt[] ExternalLogins { get; set; }

	[MessagePackObject]
	public record struct ExternalLoginEnt(
		[property: Key(0)] string Provider,
		[property: Key(1)] string Key
	);
}
