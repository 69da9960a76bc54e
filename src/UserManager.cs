using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Data.SqlClient;

namespace WelviLor
{
    [SuppressMessage("Microsoft.Design", "CA1052:StaticHolderTypesShouldBeSealed", Justification="Not supported in CF")]
    static class UserManager
    {
        // The number of hours for which a login session should remain valid
        // before requiring the user to login again.
        static double validLoginPeriodInHours;
        public static double ValidLoginPeriodInHours
        {
            get { return validLoginPeriodInHours; }
            set { validLoginPeriodInHours = value; }
        }

        /// <summary>
        /// Returns true only when the procedure's return value is zero; userDbId is left untouched
        /// on any failure, so callers should check the result rather than the ref value.
        /// </summary>
        public static bool VerifyUserCredentials(string userName, string password, ref Int32? userDbId, SqlConnection connection)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandTimeout = 60;
            bool functionResult = false;

            try
            {
                cmd.Connection = connection;

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "VerifyUserCredentials";

                // The parameter sizes are fixed here, so a longer name or password will not reach
                // the procedure in full.
                cmd.Parameters.Add("name", SqlDbType.VarChar, 32);
                cmd.Parameters.Add("password", SqlDbType.VarChar, 13);

                cmd.Parameters[0].Value = userName;
                cmd.Parameters[1].Value = password;

                // Add an output parameter to get the userId (i.e. the appropriate SqlDataIdentity
                // field value) for the matching row in the database.
                SqlParameter idOutputParam =
                    new SqlParameter("databaseId", SqlDbType.Int);
                idOutputParam.Direction = ParameterDirection.Output;
                // The output parameter sits at index 2, after name and password; the positional
                // Value assignments above rely on that order.
                cmd.Parameters.Insert(2, idOutputParam);

                // Add the return value parameter to the collection. If the
                // credentials match a row in the database, the return value
                // is zero. If the return value is nonzero, the credentials
                // didn't match.
                SqlParameter returnValueParam =
                    new SqlParameter("@RETURN_VALUE", SqlDbType.Int);
                returnValueParam.Direction = ParameterDirection.ReturnValue;
                cmd.Parameters.Add(returnValueParam);

                // Execute the procedure.
                cmd.ExecuteNonQuery();

                // Get the value of the RETURN_VALUE (stored as an Int32)
                // that was returned from the SQL Server.
                int retVal = (Int32)returnValueParam.Value;

                // A null return value or output value throws InvalidCastException on the unboxing
                // cast, which is caught below and reported as a failed login.
                if (retVal == 0) // The credentials checked out
                {
                    userDbId = (Int32)idOutputParam.Value;
                    functionResult = true;
                }
                else // otherwise, the credentials didn't verify correctly.
                {
                    functionResult = false;
                }
            }
            catch (InvalidOperationException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                functionResult = false;
            }
            catch (InvalidCastException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
                functionResult = false;
            }
            finally
            {
                cmd.Dispose();
            }

            return functionResult;
        }



        /// <summary>
        /// Sets userDbId to null when the session id is unknown; the miss is only logged.
        /// </summary>
        public static void GetUserDbIdFromUserServiceId(
            Guid userServiceId,
            out Int32? userDbId)
        {
            userDbId = null;
            try
            {
                userDbId = _loggedInUsers[userServiceId].userDbId;
            }
            catch (KeyNotFoundException e)
            {
                ErrorHandler.LogMessage(e.Message, false);
            }
        }





        internal class UserDataObject
        {
            Int32 _userDbId;
            Guid _userServiceId;
            string _userName;
            DateTime _userLogonTimestamp;

            public Int32 userDbId
            {
                get { return _userDbId; }
                set { _userDbId = value; }
            }

            public Guid userServiceId
            {
                get { return _userServiceId; }
                set { _userServiceId = value; }
            }

            public string userName
            {
                get { return _userName; }
                set { _userName = value; }
            }

            public DateTime userLogonTimestamp
            {
                get { return _userLogonTimestamp; }
                set { _userLogonTimestamp = value; }
            }
        }

        /// <summary>
        /// Shared by every caller with no locking, so concurrent logins and logoffs must not reach
        /// this dictionary at the same time.
        /// </summary>
        internal static Dictionary<Guid, UserDataObject> _loggedInUsers =
            new Dictionary<Guid, UserDataObject>();

        public static bool VerifyLoggedInUserRecord(Guid userServiceId)
        {
            // Determine whether or not a user's login authorization is still
            // valid. If no valid login period has been set, default it to 12 hours.
            DateTime localLogonTimestamp;
            DateTime localDeadlineTimestamp;

            try
            {
                // Zero means "never set", so the first check fixes the period at 12 hours for all
                // later calls.
                if (ValidLoginPeriodInHours == 0.0)
                { ValidLoginPeriodInHours = 12.0; }
                if (_loggedInUsers.ContainsKey(userServiceId))
                {
                    localLogonTimestamp =
                        _loggedInUsers[userServiceId].userLogonTimestamp;
                    localDeadlineTimestamp =
                        localLogonTimestamp.AddHours(ValidLoginPeriodInHours);
                    // The deadline is logon time plus the period; e.g. a 09:00 logon with 12 hours
                    // stays valid until 21:00 local time and fails strictly after it.
                    if (localDeadlineTimestamp.CompareTo(System.DateTime.Now) < 0)
                    {
                        return false; // user's authorization expired
                    }
                    else
                    {
                        return true; // user's authorization still valid
                    }
                }
                return false; // user's authorization record not found.
            }
            catch (NullReferenceException e)
            {
                // the user record is not valid (user should log in again)
                // log the exception
                ErrorHandler.LogMessage(e.Message, false);

                return false;
            }
        }

        /// <summary>
        /// Sessions are keyed by a fresh Guid; the record is never refreshed, so expiry counts from
        /// this logon time only.
        /// </summary>
        public static Guid RegisterUserLogin(string userName, int userDbId)
        {
            UserDataObject newRecord = new UserDataObject();
            newRecord.userDbId = userDbId;
            newRecord.userName = userName;
            newRecord.userLogonTimestamp = System.DateTime.Now;

            // generate unique user service ID
            Guid newGuid = Guid.NewGuid();

            int i = 0;
            // Retries at most 100 times; if every try collides, Add below throws
            // ArgumentException.
            while (_loggedInUsers.ContainsKey(newGuid) && i < 100)
            {
                newGuid = Guid.NewGuid();
                i++;
            }

            newRecord.userServiceId = newGuid;

            _loggedInUsers.Add(newRecord.userServiceId, newRecord);

            return newRecord.userServiceId;
        }

        /// <summary>
        /// Returns false for an unknown or already removed id, so a repeated logoff is harmless.
        /// </summary>
        public static bool RegisterUserLogoff(Guid userServiceId)
        {
            if (_loggedInUsers.ContainsKey(userServiceId))
            {
                _loggedInUsers.Remove(userServiceId);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
