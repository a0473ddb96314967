/*
 * Local SQLite storage for remembered logins and backup history, plus the string encryption used
 * with it. One shared SqlLiteDataBase keeps one connection. GetConnection must run before the
 * methods that read m_oSQLiteConnection directly, and OpenConnection must run before any query.
 * Login values are stored protected with the current user's DPAPI key and decrypted on read.
 * StringCipher also offers the pass-phrase encryption that FileProtection reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MailBackup.Model;

namespace SYSLocalLibrary
{
    class SqlLiteDataBase
    {
        static SqlLiteDataBase m_objInstance = null;
        internal SQLiteConnection m_oSQLiteConnection = null;
        internal string m_CreateLoginTable = "create table if not exists Login(Username text, Password text)";
        internal string m_DeleteFromLogin = "delete from Login";
        internal string m_CreateHistoryTable = "create table if not exists History(Username text, BackupDate text, ExportType text, Destination text, MailCount integer)";

        internal static SqlLiteDataBase GetInstance()
        {
            // Created on the first call and reused after that.
            if (null == m_objInstance)
                m_objInstance = new SqlLiteDataBase();
            return m_objInstance;
        }

        internal SQLiteConnection GetConnection(string p_strPath)
        {
            // The first path wins: later calls return the cached connection whatever path they
            // pass.
            if (null == m_oSQLiteConnection)
                m_oSQLiteConnection = new SQLiteConnection("Data Source=" + p_strPath.Replace('\\', Path.DirectorySeparatorChar));
            return m_oSQLiteConnection;
        }

        internal void OpenConnection(SQLiteConnection p_objConnection)
        {
            // Open is called only when the connection is not already open, so callers can call
            // this before every query.
            if (p_objConnection.State != ConnectionState.Open)
                p_objConnection.Open();
        }

        internal void ExecuteQuery(string p_strQuery, SQLiteConnection p_objConnection)
        {
            using (SQLiteCommand l_objCommand = new SQLiteCommand(p_strQuery, p_objConnection))
                l_objCommand.ExecuteNonQuery();
        }

        internal List<string> GetUserNames(string p_strQuery, SQLiteConnection p_objConnection)
        {
            // Each row's first column is DPAPI-decrypted; a value protected under another Windows
            // user makes Unprotect throw.
            return ReadRows(p_strQuery, p_objConnection, r => StringCipher.Unprotect(r.GetString(0)));
        }

        /// <summary>The remembered user name and password, decrypted.</summary>
        internal List<string> GetUserNamePass(string p_strQuery)
        {
            // Rows are flattened: rows (u1, p1) and (u2, p2) give [u1, p1, u2, p2], so one
            // remembered login gives [user, password]. The query runs on the cached connection.
            return ReadRows(p_strQuery, m_oSQLiteConnection, r => new[] { StringCipher.Unprotect(r.GetString(0)), StringCipher.Unprotect(r.GetString(1)) }).SelectMany(p => p).ToList();
        }

        internal List<History> GetRecentHistory(string p_strQuery)
        {
            // Columns are read by position in the History table's order: user, date, export type,
            // destination, mail count.
            return ReadRows(p_strQuery, m_oSQLiteConnection, r => new History { m_strUserName = r.GetString(0), m_strBackupDate = r.GetString(1), m_strExportType = r.GetString(2), m_strDestination = r.GetString(3), m_nMailCount = r.GetInt32(4) });
        }

        List<T> ReadRows<T>(string p_strQuery, SQLiteConnection p_objConnection, Func<SQLiteDataReader, T> p_Read)
        {
            List<T> l_lstRows = new List<T>();
            // The command and the reader are both disposed, reader first, even when a row
            // conversion throws.
            using (SQLiteCommand l_objCommand = new SQLiteCommand(p_strQuery, p_objConnection))
            using (SQLiteDataReader l_objReader = l_objCommand.ExecuteReader())
                while (l_objReader.Read())
                    l_lstRows.Add(p_Read(l_objReader));
            return l_lstRows;
        }
    }

    static class StringCipher
    {
        internal static string Encrypt(string p_strPlainText, string p_strPassPhrase)
        {
            // A fresh random 16-byte salt on each call makes the output differ even for the same
            // text.
            byte[] l_Salt = new byte[16];
            using (RandomNumberGenerator l_objRandom = RandomNumberGenerator.Create())
                l_objRandom.GetBytes(l_Salt);
            byte[] l_Plain = Encoding.UTF8.GetBytes(p_strPlainText);
            // The output is the Base64 of the salt followed by the ciphertext; Decrypt splits it
            // at byte 16.
            using (Aes l_objAes = CreateAes(p_strPassPhrase, l_Salt))
                return Convert.ToBase64String(l_Salt.Concat(l_objAes.CreateEncryptor().TransformFinalBlock(l_Plain, 0, l_Plain.Length)).ToArray());
        }

        internal static string Decrypt(string p_strCipherText, string p_strPassPhrase)
        {
            // The first 16 bytes are the salt, from which the same key and IV are derived again.
            byte[] l_Data = Convert.FromBase64String(p_strCipherText);
            using (Aes l_objAes = CreateAes(p_strPassPhrase, l_Data.Take(16).ToArray()))
                return Encoding.UTF8.GetString(l_objAes.CreateDecryptor().TransformFinalBlock(l_Data, 16, l_Data.Length - 16));
        }

        /// <summary>Encrypts a remembered login with the current user's own key (DPAPI), which no one else can read.</summary>
        internal static string Protect(string p_strPlainText)
        {
            // Base64 lets the protected bytes fit in a text column.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(p_strPlainText), null, DataProtectionScope.CurrentUser));
        }

        internal static string Unprotect(string p_strCipherText)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(p_strCipherText), null, DataProtectionScope.CurrentUser));
        }

        static Aes CreateAes(string p_strPassPhrase, byte[] p_Salt)
        {
            Aes l_objAes = Aes.Create();
            // PBKDF2 with 1000 iterations; the key (32 bytes, so AES-256) and then the IV (16
            // bytes) are taken in turn from one stream, so Encrypt and Decrypt depend on this
            // order.
            using (Rfc2898DeriveBytes l_objKey = new Rfc2898DeriveBytes(p_strPassPhrase, p_Salt, 1000))
            {
                l_objAes.Key = l_objKey.GetBytes(32);
                l_objAes.IV = l_objKey.GetBytes(16);
            }
            return l_objAes;
        }
    }
}
