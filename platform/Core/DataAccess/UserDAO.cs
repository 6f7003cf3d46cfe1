using System.Data;
using TrackIt.Core.BOM.Administration;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// The help desk's users and technicians (table Users).
    /// </summary>
    public static class UserDAO
    {
        /// <summary>
        /// Null when there is no such user.
        /// </summary>
        public static User Retrieve(DBSession session, int id)
        {
            DataTable table = session.ExecuteDataTable("SELECT * FROM Users WHERE Id = @p0", id);
            return table.Rows.Count == 0 ? null : Load(new User(), table.Rows[0]);
        }

        /// <summary>
        /// Null when no technician has that name.
        /// </summary>
        public static Technician RetrieveTechnicianByName(DBSession session, string name)
        {
            DataTable table = session.ExecuteDataTable("SELECT * FROM Users WHERE IsTechnician = 1 AND Name = @p0 ORDER BY Id", name);
            return table.Rows.Count == 0 ? null : Load(new Technician(), table.Rows[0]);
        }

        private static T Load<T>(T user, DataRow row) where T : User
        {
            user.Id = row.GetInt("Id");
            user.Name = row.GetString("Name");
            user.EmailAddress = row.GetString("EmailAddress");
            return user;
        }
    }
}
