/*
 * Plain data holders describe a user, an account and a role, and UserPermissionsInfo bundles one
 * user with a list of roles. Every setter is internal, so code outside this assembly can read
 * these values but not assign them.
 */
using System;
using System.Collections.Generic;

namespace LORDALIX.F4SD
{
	/// <summary>
	/// Info for Matrix42 user
	/// </summary>
	public class M42User
	{
		public Guid Id { get; internal set; }
		public Guid ObjectId { get; internal set; }
		public string Name { get; internal set; }
		public string FirstName { get; internal set; }
		public string LastName { get; internal set; }
		public string Email { get; internal set; }
		public string Photo { get; internal set; }
		public string Phone { get; internal set; }
		public string Currency { get; internal set; }
		public string Locale { get; internal set; }
		public int LanguageId { get; internal set; }
		public bool IsAdmin { get; internal set; }
		/// <summary>
		/// State holds the raw number and StateDisp a text form; nothing here keeps the two in
		/// step.
		/// </summary>
		public int State { get; internal set; }
		public string StateDisp { get; internal set; }
	}

	/// <summary>
	/// Internal, so it stays out of the public surface, and UserPermissionsInfo does not expose it.
	/// </summary>
	internal class M42Account
	{
		public Guid Id { get; internal set; }
		public Guid EOID { get; internal set; }
		public Guid Owner { get; internal set; }
		public int State { get; internal set; }
		public string UserPrincipalName { get; internal set; }
		public string Sid { get; internal set; }
	}

	public class M42Role
	{
		public Guid Id { get; internal set; }
		public string Name { get; internal set; }
	}

	/// <summary>
	/// Info for Matrix42 user including Permssions
	/// </summary>
	public class UserPermissionsInfo
	{
		public M42User User { get; internal set; }

		public List<M42Role> Roles { get; internal set; }

		/// <summary>
		/// Starts with an empty user and an empty role list, so callers can read User and Roles
		/// without null checks unless internal code later assigns null.
		/// </summary>
		public UserPermissionsInfo()
		{
			this.User = new M42User();
			this.Roles = new();
		}
	}
}
