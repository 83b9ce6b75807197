/*
 * Keeps event records in an SQLite table named Logs, which has an auto-increment Id and one TEXT
 * column for each entry of Columns, and hands them out oldest first. EnsureTable has to run on a
 * new database before Insert, because Insert does not create the table. ReadBatch reports the
 * highest Id it returned. Passing that Id to DeleteUpTo removes exactly those rows, because later
 * inserts get higher AUTOINCREMENT Ids and stay. IsHealthy lets a caller test an opened file
 * before using it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace LanteNex
{
    /// <summary>Servisin kayıtlarını tutan SQLite deposu; değerler parametre olarak verilir.</summary>
    public static class LogStore
    {
        // Insert'in aldığı değerlerin sütunları, aynı sırayla.
        private static readonly string[] Columns =
        {
            "Timestamp", "EventType", "DriveLetter", "VolumeName", "Model", "DeviceId",
            "DeviceCaption", "Signature", "PnpDeviceId", "FilePath", "FileOperation"
        };

        public static void EnsureTable(SQLiteConnection conn)
        {
            // Gives "Timestamp TEXT, EventType TEXT, …, FileOperation TEXT". A name added to
            // Columns reaches only new tables, because IF NOT EXISTS leaves an existing Logs as it
            // is.
            string columns = string.Join(", ", Columns.Select(c => c + " TEXT"));
            using (var cmd = new SQLiteCommand($"CREATE TABLE IF NOT EXISTS Logs (Id INTEGER PRIMARY KEY AUTOINCREMENT, {columns})", conn))
                cmd.ExecuteNonQuery();
        }

        public static void Insert(SQLiteConnection conn, DateTime timestamp, string eventType, string driveLetter, string volumeName, string model, string deviceId, string deviceCaption, string signature, string pnpDeviceId, string filePath, string fileOperation)
        {
            // The loop below pairs these with Columns by index, so their order must match. The
            // year-first 24-hour timestamp text sorts in the same order as the times.
            string[] values = { timestamp.ToString("yyyy-MM-dd HH:mm:ss"), eventType, driveLetter, volumeName, model, deviceId, deviceCaption, signature, pnpDeviceId, filePath, fileOperation };
            // Builds INSERT INTO Logs (Timestamp, …) VALUES (@Timestamp, …), so every value
            // reaches SQLite as a parameter and never as SQL text.
            string sql = $"INSERT INTO Logs ({string.Join(", ", Columns)}) VALUES ({string.Join(", ", Columns.Select(c => "@" + c))})";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                for (int i = 0; i < Columns.Length; i++)
                    cmd.Parameters.AddWithValue("@" + Columns[i], (object)values[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>En eski batchSize kaydı Id sırasıyla okur; maxId okunan en büyük Id'dir (kayıt yoksa 0).</summary>
        public static List<Dictionary<string, object>> ReadBatch(SQLiteConnection conn, int batchSize, out long maxId)
        {
            var logs = new List<Dictionary<string, object>>();
            maxId = 0;
            using (var cmd = new SQLiteCommand("SELECT * FROM Logs ORDER BY Id LIMIT @batchSize", conn))
            {
                cmd.Parameters.AddWithValue("@batchSize", batchSize);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        // Set again on every row. The ascending order makes the last value the
                        // largest.
                        maxId = Convert.ToInt64(row["Id"]);
                        logs.Add(row);
                    }
                }
            }
            return logs;
        }

        /// <summary>Gönderilen kayıtları siler.</summary>
        public static void DeleteUpTo(SQLiteConnection conn, long maxId)
        {
            // With maxId 0, which an empty batch gives, nothing is deleted, since AUTOINCREMENT
            // Ids start at 1.
            using (var cmd = new SQLiteCommand("DELETE FROM Logs WHERE Id <= @maxId", conn))
            {
                cmd.Parameters.AddWithValue("@maxId", maxId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Bozuk ya da veritabanı olmayan dosya için false döner.</summary>
        public static bool IsHealthy(SQLiteConnection conn)
        {
            try
            {
                using (var cmd = new SQLiteCommand("PRAGMA integrity_check", conn))
                    return cmd.ExecuteScalar() as string == "ok";
            }
            catch (SQLiteException) { return false; }
        }
    }
}
