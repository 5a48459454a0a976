using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Halfling.Random;
using Halfling.Serialization.Generic;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Garvetix.Ships.Roles;

/// <summary>
/// The ordered list of a ship's crew roles. A ship keeps at least one role once it is set up; the
/// first role is the default, which crew sources without a valid role fall back to.
/// </summary>
internal class RoleManager : IReadOnlyList<Role>
{
	private readonly List<Role> _roles = new List<Role>();

	public Ship Ship { get; }

	public int Count => _roles.Count;

	public Role this[int index] => _roles[index];

	/// <summary>
	/// Throws when the ship has no roles.
	/// </summary>
	public Role DefaultRole => _roles.Count > 0 ? _roles[0] : throw new InvalidOperationException("The ship has no roles.");

	public RoleManager(Ship ship, bool createDefaultRole)
	{
		Ship = ship ?? throw new ArgumentNullException(nameof(ship));
		if (createDefaultRole)
		{
			AddRole(new Role(0, Strings.GetText("Roles/DefaultRoleName"), GameApp.Rules.Roles.DefaultRoleColor));
		}
	}

	public IEnumerator<Role> GetEnumerator() => _roles.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	public int IndexOf(Role role) => _roles.IndexOf(role);

	public Role? GetRoleByID(int id)
	{
		for (int i = 0; i < _roles.Count; i++)
		{
			if (_roles[i].ID == id)
			{
				return _roles[i];
			}
		}
		return null;
	}

	/// <summary>
	/// The first role with this name, or null.
	/// </summary>
	public Role? GetRoleByName(string name)
	{
		for (int i = 0; i < _roles.Count; i++)
		{
			if (_roles[i].Name == name)
			{
				return _roles[i];
			}
		}
		return null;
	}

	/// <summary>
	/// A random non-negative ID that no role of this ship has yet.
	/// </summary>
	public int GetNewRoleID(Rand rand)
	{
		if (rand == null)
		{
			throw new ArgumentNullException(nameof(rand));
		}
		int id;
		do
		{
			id = rand.Int32();
		} while (GetRoleByID(id) != null);
		return id;
	}

	public void AddRole(Role role) => InsertRole(_roles.Count, role);

	public void InsertRole(int index, Role role)
	{
		if (role == null)
		{
			throw new ArgumentNullException(nameof(role));
		}
		if (GetRoleByID(role.ID) != null)
		{
			throw new InvalidOperationException($"The ship already has a role with the ID {role.ID}.");
		}
		_roles.Insert(index, role);
	}

	public void RemoveRole(int id)
	{
		var role = GetRoleByID(id) ?? throw new InvalidOperationException($"The ship has no role with the ID {id}.");
		_roles.Remove(role);
	}

	public void MoveRole(Role role, int newIndex)
	{
		if (role == null)
		{
			throw new ArgumentNullException(nameof(role));
		}
		if (!_roles.Remove(role))
		{
			throw new InvalidOperationException("The role does not belong to this ship.");
		}
		_roles.Insert(newIndex, role);
	}

	public void ClearRoles() => _roles.Clear();

	/// <summary>
	/// Replaces this ship's roles with copies of the other ship's, under the same IDs, so crew and
	/// crew sources keep their roles when they move between the two ships.
	/// </summary>
	public void CopyRolesFrom(RoleManager other)
	{
		if (other == null)
		{
			throw new ArgumentNullException(nameof(other));
		}
		_roles.Clear();
		foreach (var role in other._roles)
		{
			_roles.Add(role.Clone(null));
		}
	}

	/// <summary>
	/// Gives a loaded ship that saved no roles its single default role.
	/// </summary>
	public void AddDefaultExistingShipRole()
	{
		AddRole(new Role(0, Strings.GetText("Roles/DefaultExistingShipRoleName"), GameApp.Rules.Roles.DefaultRoleColor));
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_roles.Count.GetIntegrityHash(iHash);
		for (int i = 0; i < _roles.Count; i++)
		{
			_roles[i].ID.GetIntegrityHash(iHash);
		}
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(nameof(writer));
		}
		writer.Write(_roles.ToArray());
	}

	/// <summary>
	/// Adds the saved roles after the current ones; roles whose ID is already taken are skipped.
	/// </summary>
	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(nameof(reader));
		}
		foreach (var role in reader.Read<Role[]>())
		{
			if (role != null && GetRoleByID(role.ID) == null)
			{
				_roles.Add(role);
			}
		}
	}
}
