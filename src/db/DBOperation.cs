/*
 * Wraps MySQL access around the driver's connection pool. Each call opens its own pooled
 * connection from one shared connection string and returns it to the pool on dispose. Query passes
 * its open connection to the returned reader, so the caller must close that reader. Insert and
 * UpdateTransaction run a list of statements on one connection, and DBClose clears the pool.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace db
{
    /// <summary>
    /// 数据库操作。连接取自 MySql.Data 的连接池：每个 reader 独占一个连接，关闭 reader 即归还连接。
    /// </summary>
    public class DBOperation
    {
        private readonly MySqlConnectionStringBuilder connStr;

        /// <param name="timeout">连接与执行的超时（秒）</param>
        public DBOperation(string connStr, int timeout)
        {
            // One value serves as both the connect timeout and the command timeout; for example,
            // 10 gives 10 s each.
            this.connStr = new MySqlConnectionStringBuilder(connStr)
            {
                Pooling = true,
                ConnectionTimeout = (uint)timeout,
                DefaultCommandTimeout = (uint)timeout
            };
        }

        /// <summary>
        /// 建立含 n 个连接的连接池；数据库无应答时为 false
        /// </summary>
        public bool InitConnPooling(int n)
        {
            // Changing MinimumPoolSize changes ConnectionString, so connections opened before this
            // call belong to a different pool than those opened after.
            connStr.MinimumPoolSize = (uint)n;
            try
            {
                using (MySqlConnection conn = Open())
                {
                    // Ping confirms that the server answers. If Open fails, the exception reaches
                    // the catch and the method gives false.
                    return conn.Ping();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("数据库连接失败，" + ex.Message);
                return false;
            }
        }

        private MySqlConnection Open()
        {
            MySqlConnection conn = new MySqlConnection(connStr.ConnectionString);
            try
            {
                conn.Open();
            }
            catch
            {
                // Disposes the failed connection, then rethrows so the caller still gets the
                // original exception.
                conn.Dispose();
                throw;
            }
            return conn;
        }

        /// <summary>
        /// 查询失败时为 null
        /// </summary>
        public MySqlDataReader Query(string sql)
        {
            try
            {
                MySqlConnection conn = Open();
                try
                {
                    // From here the reader owns conn. If ExecuteReader throws instead, the inner
                    // catch disposes conn before the outer catch returns null.
                    return new MySqlCommand(sql, conn).ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch
                {
                    conn.Dispose();
                    throw;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("查询失败，" + ex.Message);
                // null covers both a failed open and a failed command, so callers must check it
                // before reading.
                return null;
            }
        }

        public MySqlDataAdapter Display(string sql)
        {
            // No connection is opened here; the adapter opens and closes its own when it fills.
            return new MySqlDataAdapter(sql, connStr.ConnectionString);
        }

        /// <summary>
        /// 依次执行，失败时抛出
        /// </summary>
        public void Insert(List<string> sqls)
        {
            using (MySqlConnection conn = Open())
            {
                foreach (string sql in sqls)
                {
                    // Runs without a transaction. If one statement fails, those before it stay
                    // applied, the rest are skipped, and the exception propagates.
                    new MySqlCommand(sql, conn).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 在一个事务中执行，任一条失败则回滚并抛出
        /// </summary>
        public void UpdateTransaction(List<string> sqls)
        {
            using (MySqlConnection conn = Open())
            using (MySqlTransaction tran = conn.BeginTransaction())
            {
                foreach (string sql in sqls)
                {
                    new MySqlCommand(sql, conn, tran).ExecuteNonQuery();
                }
                // If a statement throws, Commit is skipped, and disposing the uncommitted
                // transaction rolls it back.
                tran.Commit();
            }
        }

        public void DBClose()
        {
            using (MySqlConnection conn = new MySqlConnection(connStr.ConnectionString))
            {
                // The throwaway connection is never opened; it only names the pool whose idle
                // connections ClearPool drops.
                MySqlConnection.ClearPool(conn);
            }
        }
    }
}
