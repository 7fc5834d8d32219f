/*
 * Registers a fixed set of extended stored procedures from one DLL in the connected database,
 * creates a role for them, and grants execute on each procedure to that role and to any extra
 * principals. Uninstall reverses this. Every statement runs on the caller's connection, which must
 * already be open. Create and drop statements check for existing objects first, so a repeated run
 * does not fail on duplicates or on missing objects.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace Microsoft.SqlServer.Server
{
    internal static class XpInstaller
    {
        internal const string XpFileName = "xp_callrre.dll";

        internal const string XpRoleName = "db_rrerole";

        /// <summary>
        /// Each name becomes its own extended procedure, but all of them point at the same
        /// XpFileName in the install folder; Uninstall drops exactly this list.
        /// </summary>
        private static readonly string[] XpNames = 
        {
            "xp_ScaleR_init_job", 
            "xp_ScaleR_queue_job", 
            "xp_ScaleR_retrieve_results", 
            "xp_ScaleR_query_status", 
            "xp_ScaleR_cancel_job", 
            "xp_ScaleR_cleanup"
        };

        internal static void Install(
            SqlConnection connection,
            string targetPath,
            string additionalExecutePrincipals)
        {
            // The role is always first in the list, so it gets execute on every procedure even
            // when no extra principals are given.
            var principalsWithExecute = new List<string>
            {
                XpRoleName
            };

            if (!string.IsNullOrWhiteSpace(additionalExecutePrincipals))
            {
                // Extra principals arrive as one semicolon-separated string. Empty and
                // whitespace-only entries are dropped, while duplicates are kept and each gets its
                // own grant. For example "dom\a; ;[b]" yields dom\a and [b].
                principalsWithExecute.AddRange(additionalExecutePrincipals
                    .Split(";".ToArray(), StringSplitOptions.RemoveEmptyEntries)
                    .Where(principal => !string.IsNullOrWhiteSpace(principal)));  
            }

            // The role is created before AddXPs because the grants name it.
            AddRole(connection, XpRoleName);
            AddXPs(connection, targetPath, principalsWithExecute);
        }

        internal static void Uninstall(
            SqlConnection connection)
        {
            // The procedures go first, and a role can only be dropped once it has no members, so
            // members are removed before the role.
            RemoveXPs(connection, XpNames);
            RemoveRoleMembers(connection, XpRoleName);
            RemoveRole(connection, XpRoleName);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "All inputs are from hard-coded strings constants.")]
        private static void AddRole(SqlConnection connection, string roleName)
        {
            // A repeated install leaves an existing role in place instead of failing on create.
            string sql = string.Format(
                "if not exists (select name from sys.database_principals where name = '{0}') create role {0}",
                roleName);

            using (var command = new SqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
                Logger.WriteInfo("Created role {0}", roleName);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "All inputs are from hard-coded strings constants.")]
        private static void RemoveRole(
            SqlConnection connection,
            string roleName)
        {
            string sql = string.Format(
                "if exists (select name from sys.database_principals where name = '{0}') drop role {0}",
                roleName);

            using (var command = new SqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
                Logger.WriteInfo("Dropped role {0}.", roleName);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "All inputs are from hard-coded strings constants.")]
        private static void RemoveRoleMembers(
            SqlConnection connection,
            string roleName)
        {
            string sql = string.Format(
                @"select mp.name as database_user
                    from sys.database_role_members drm
                    join sys.database_principals rp on (drm.role_principal_id = rp.principal_id)
                    join sys.database_principals mp on (drm.member_principal_id = mp.principal_id)
                    where rp.name = '{0}'",
                roleName);

            // Member names are collected and the reader is closed before any drop runs, because
            // without multiple active result sets a connection cannot run another command while a
            // reader is open.
            var members = new List<string>();

            using (var command = new SqlCommand(sql, connection))
            {
                // Allows 300 seconds for the membership query instead of the default timeout.
                command.CommandTimeout = 300;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        members.Add((string)reader[0]);
                    }
                }
            }

            foreach (var member in members)
            {
                // Each member is removed by a separate parameterized call; with no members nothing
                // runs here.
                using (var command = new SqlCommand(@"sp_droprolemember", connection))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.AddWithValue(@"@rolename", roleName);
                    command.Parameters.AddWithValue(@"@membername", member);

                    command.ExecuteNonQuery();
                    Logger.WriteInfo("Removed member {0} from role {1}.", member, roleName);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "All inputs are from hard-coded strings constants.")]
        private static void AddXPs(
            SqlConnection connection,
            string targetPath,
            IEnumerable<string> principalsWithExecute)
        {
            foreach (var xpName in XpNames)
            {
                // Single quotes in the path are doubled to fit the SQL literal, so a folder
                // C:\it's\bin gives 'C:\it''s\bin\xp_callrre.dll'. The procedure is added only if
                // no extended procedure of that name exists.
                string sql = string.Format(
                    "if not exists (select name from sys.objects where type_desc = 'EXTENDED_STORED_PROCEDURE' and name = '{0}') exec sp_addextendedproc '{0}', '{1}'",
                    xpName,
                    Path.Combine(targetPath, XpFileName).Replace("'", "''"));

                using (var command = new SqlCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                    Logger.WriteInfo("Added extended stored procedure {0}.", xpName);
                } 
                
                // Grants run whether or not the procedure was just added, so six procedures and
                // three principals give eighteen grant statements.
                foreach (var principal in principalsWithExecute)
                {
                    sql = string.Format(
                        "grant execute on {0} to {1}",
                        xpName, QuoteName(principal));

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                        Logger.WriteInfo("Granted Execute for extended stored procedure {0} to {1}.", xpName, principal);
                    }
                }
            }
        }

        /// <summary>
        /// Trims the name and unwraps one pair of surrounding brackets, turning ]] back into ],
        /// then doubles every ] and wraps the result in brackets. So "[a]]b]" and "a]b" both become
        /// "[a]]b]", and an already bracketed name is not wrapped twice.
        /// </summary>
        private static string QuoteName(string name)
        {
            string trimmed = name.Trim();
            if (trimmed.Length >= 2 && trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Replace("]]", "]");
            }

            return "[" + trimmed.Replace("]", "]]") + "]";
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "All inputs are from hard-coded strings constants.")]
        private static void RemoveXPs(
            SqlConnection connection,
            IEnumerable<string> xpNames)
        {
            // A name with no matching extended procedure is skipped by the existence check rather
            // than raising an error.
            foreach (var xpName in xpNames)
            {
                string sql = string.Format(
                    @"if exists (select name from sys.objects where type_desc = 'EXTENDED_STORED_PROCEDURE' and name = '{0}') 
                        exec sp_dropextendedproc '{0}'",
                    xpName);

                using (var command = new SqlCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                    Logger.WriteInfo("Dropped extended stored procedure {0}.", xpName);
                }
            }
        }
    }
}
