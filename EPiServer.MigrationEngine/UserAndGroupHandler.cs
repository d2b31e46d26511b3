using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Principal;
using System.Web.Security;
using System.IO;
using System.Configuration;
using System.Reflection;

namespace EPiServer.Migration
{
	public class MigrateUserEventArgs : System.ComponentModel.CancelEventArgs
	{
		public MigrateUserEventArgs(string username, string email, string password)
		{
			this.Username = username;
			this.Email = email;
			this.Password = password;
            this.UserId = Guid.NewGuid();
		}
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public string PasswordQuestion { get; set; }
        public string PasswordAnswer { get; set; }
        public Guid UserId { get; set; }
	}

    public class MigrateRoleEventArgs : System.ComponentModel.CancelEventArgs
	{
		public MigrateRoleEventArgs(string rolename, List<string> usersInRole)
		{
			this.UsersInRole = usersInRole;
			this.RoleName    = rolename;
		}
        public List<string> UsersInRole { get; set; }
        public string RoleName { get; set; }
	}

	public class UserAndGroupHandler : IDisposable
	{
		private const string CSVFILE = "migratedUsers_{0}.csv";
		private StreamWriter _writer;

		public static event EventHandler<MigrateUserEventArgs> MigratingUser;
		public static event EventHandler<MigrateRoleEventArgs> MigratingRole;

		private static void OnUserMigration(MigrateUserEventArgs args)
		{
			if (MigratingUser != null)
			{
				MigratingUser(MigrationEngine.CurrentContext, args);
			}
		}

		private static void OnRoleMigration(MigrateRoleEventArgs args)
		{
			if (MigratingRole != null)
				MigratingRole(MigrationEngine.CurrentContext, args);
		}

		public UserAndGroupHandler()
		{
            string csvFile = string.Format(UserAndGroupHandler.CSVFILE, DataAccess.CreateInstance(MigrationEngine.ConfigurationHandler.SourceConfig).Database);
            //  Use the same location as the log-file
			string fullPath = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location), csvFile);
			this._writer			= new StreamWriter(fullPath, true);
			this._writer.WriteLine(string.Format("---------Starting user migration {0} -------------------", DateTime.Now.ToString()));
		}

        // Indicator whether connectionstring already is set
        private static bool _setConnectionString = false;

        /// <summary>
        /// We need to assign the connectionstring in the source site config
        /// to the EPiServerDB connectionstring in the Migration projects config.
        /// This will be attached to the source site in the migration tool runs.
        /// </summary>
        public static void SetConnectionString(bool reAssign)
        {
            // Already set
            if (_setConnectionString && !reAssign)
            {
                return;
            }

            // Source site connection string
            System.Configuration.Configuration appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            appConfig.ConnectionStrings.ConnectionStrings["EPiServerDB"].ConnectionString = MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig.ConnectionString;
            appConfig.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("connectionStrings");
            _setConnectionString = true;
        }

		public bool MigrateUser(string username, string email)
		{
			// our default implementation will not recreate the passwords, we could not handle that
			// in the old versions of the user providers, see google for the Catalyst dll to solve that problem.
			string password = Membership.GeneratePassword(Membership.Provider.MinRequiredPasswordLength, Membership.Provider.MinRequiredNonAlphanumericCharacters);

			// All providers fire an event so the user could implement or override the user migration
			// You could use the event for specific user migrations, migrating roles in any way that
			// suit you and not using the developed functions triggered by properties set in the web.config
			MigrateUserEventArgs args = new MigrateUserEventArgs(username, email, password);
			OnUserMigration(args);

			// check if the event handler ask for a cancelation. If so, skip this migration and
			// then let the event handler handle this (if password answers are missing etc.)
			if (args.Cancel)
			{
				// trigger event so the user could check for problems
				MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Migration of user '{0}' was cancelled by event handler.", username));

				// return back to the main function
				return false;
			}

			// Abort if there are missing Usernames or Emails (if required)
			if (string.IsNullOrEmpty(args.Username))
			{
				MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Failed to migrate user due to Username missing, email:'{0}'", args.Email));
				return false;
			}

			if (string.IsNullOrEmpty(args.Email) && Membership.Provider.RequiresUniqueEmail)
			{
				MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Failed to migrate user '{0}' due to missing email (and requirement of UniqueEmail)", args.Username));
				return false;
			}

			// we could not migrate all properties for the users, but this is a start!
			MembershipCreateStatus status;
			Membership.Provider.CreateUser(args.Username, args.Password, args.Email, (string.IsNullOrEmpty(args.PasswordQuestion) ? null : args.PasswordQuestion), (string.IsNullOrEmpty(args.PasswordAnswer) ? null : args.PasswordAnswer), true, args.UserId, out status);

			if (status == MembershipCreateStatus.Success)
			{
				this._writer.WriteLine(string.Format("{0},{1},{2}", args.Username, args.Password, args.Email));
				return true;
			}
			else
			{
                MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Failed to migrate user '{0}' with email '{1}' due to: {2}", args.Username, args.Email, status.ToString()));
				return false;
			}
		}


		public static int MigrateRoles()
		{
			int retVal = 0;

			// check that roles is actually enabled
			if (Roles.Enabled && Roles.Provider != null)
			{
				DataAccess da = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
                // Connection String set to the EPiServerDB connections string
                // since we assigned the source connectionssstring to the
                // EPiServerDB in SetConnectionString()
                DataSet set = da.GetRolesWithUsers();

                List<string> usersInRole = new List<string>();


				string currentRoleName = (set.Tables[0].Rows.Count > 0) ? (string) set.Tables[0].Rows[0][1] : string.Empty;
                string roleName;
			    string userName;
                foreach (System.Data.DataRow row in set.Tables[0].Rows)
				{
                    roleName = (string)row[1];
                    userName = (string)row[0];

					if (!string.Equals(currentRoleName, roleName))
					{
						MigrateRoleEventArgs arg = new MigrateRoleEventArgs(currentRoleName, usersInRole);
						OnRoleMigration(arg);

						if (arg.Cancel)
							MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Migration of role '{0}' was cancelled by event handler.", arg.RoleName));
						else
						{
							// if created, increase the counter
							if (CreateRole(arg))
								retVal++;
						}

						// clear the userlist and add the current user to a new list
						usersInRole.Clear();
						usersInRole.Add(userName);
						currentRoleName = roleName;
					}
					else
					{
						// same role, just a new user, add to the list of users in the same role
						usersInRole.Add(userName);
					}

				}

				// check for roles which have members
				if (usersInRole.Count > 0)
				{
					MigrateRoleEventArgs arg = new MigrateRoleEventArgs(currentRoleName, usersInRole);

					// fire the event before creating the role
					OnRoleMigration(arg);

					// check for cancel
					if (arg.Cancel)
						MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Migration of role '{0}' was cancelled by event handler.", arg.RoleName));
					else
					{
						// if created, increase the counter
						if (CreateRole(arg))
							retVal++;
					}
				}
			}

			return retVal;
		}

		private static bool CreateRole(MigrateRoleEventArgs roleArg)
		{
			try
			{
				Roles.CreateRole(roleArg.RoleName);

				// migrate members in role if selected
				if (MigrationEngine.MigrateUsers)
				{
					Roles.AddUsersToRole(roleArg.UsersInRole.ToArray(), roleArg.RoleName);
				}
			}
			catch (System.Configuration.Provider.ProviderException ex)
			{
				// if we could not create a role, the migration should shut down!
				MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("Migration of role '{0}' was cancelled. {1}", roleArg.RoleName, ex.Message));
				// return back to the main function
				return false;
			}

			return true;

		}

		public void Dispose()
		{
			this._writer.Close();
		}
	}
}
