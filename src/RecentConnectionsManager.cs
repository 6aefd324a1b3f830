/*
 * Keeps a per-user history of remote connection targets in the registry, storing one string value
 * per sanitized ID that holds a small hand-written JSON record. RecordConnection writes or
 * refreshes an entry and then prunes the list to MaxEntries. GetRecentConnections reads all values
 * newest first, and RemoveConnection, ClearAll and UpdateComputerName edit one value or all of
 * them. ToSerialized and FromSerialized convert records to and from text, and FromSerialized also
 * accepts an older name|date form. Every registry method catches all exceptions, so a failure
 * yields an empty list, false or no change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace MeshAssistant
{
    /// <summary>
    /// Representa uma entrada de histórico de acesso remoto.
    /// </summary>
    public class RecentConnection
    {
        /// <summary>
        /// Taken from the record's JSON targetId when present, otherwise from the registry value
        /// name; FromSerialized sanitizes both.
        /// </summary>
        public string TargetId { get; set; }
        public string ComputerName { get; set; }
        /// <summary>
        /// Stored in UTC by RecordConnection and FromSerialized; FormattedDate converts it to local
        /// time for display.
        /// </summary>
        public DateTime LastConnected { get; set; }

        /// <summary>
        /// Retorna o ID formatado com espaços (ex: "123 456 789"), caso contenha 9 dígitos numéricos.
        /// </summary>
        public string FormattedId
        {
            get
            {
                if (string.IsNullOrEmpty(TargetId))
                    return string.Empty;

                // Regrouping starts from the sanitized ID, so an ID that already contains spaces
                // or dashes is normalised rather than spaced twice.
                string sanitized = RecentConnectionsManager.SanitizeId(TargetId);
                if (sanitized.Length == 9)
                {
                    // Grouping depends only on length: "123456789" becomes "123 456 789", a
                    // six-character ID becomes "123 456", and any other length is returned
                    // unsplit.
                    return sanitized.Substring(0, 3) + " " + sanitized.Substring(3, 3) + " " + sanitized.Substring(6, 3);
                }
                else if (sanitized.Length == 6)
                {
                    return sanitized.Substring(0, 3) + " " + sanitized.Substring(3, 3);
                }
                return sanitized;
            }
        }

        /// <summary>
        /// Retorna a data formatada de forma amigável (ex: "Hoje às 14:35", "22/10/2026 09:12").
        /// </summary>
        public string FormattedDate
        {
            get
            {
                // MinValue marks a record with no usable timestamp, which is shown with a generic
                // label.
                if (LastConnected == DateTime.MinValue)
                    return "Recente";

                // A value of Unspecified kind is treated as UTC by ToLocalTime.
                DateTime localLast = LastConnected.ToLocalTime();
                DateTime now = DateTime.Now;

                // Compares calendar days, not elapsed hours, so a connection at 23:50 viewed at
                // 00:10 reads as yesterday.
                if (localLast.Date == now.Date)
                    return "Hoje às " + localLast.ToString("HH:mm");
                
                if (localLast.Date == now.Date.AddDays(-1))
                    return "Ontem às " + localLast.ToString("HH:mm");

                return localLast.ToString("dd/MM/yyyy HH:mm");
            }
        }
    }

    /// <summary>
    /// Gerenciador local de histórico de conexões remotas no registro do Windows.
    /// </summary>
    public static class RecentConnectionsManager
    {
        /// <summary>
        /// Lives under HKEY_CURRENT_USER, so each Windows user has a separate history.
        /// </summary>
        public const string RegistrySubKey = @"Software\RenveLia\RecentConnections";
        /// <summary>
        /// Enforced only after RecordConnection, through PruneOldEntries.
        /// </summary>
        public const int MaxEntries = 15;

        /// <summary>
        /// Sanitiza o ID removendo espaços, hífens, pontos e barras.
        /// </summary>
        public static string SanitizeId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return string.Empty;
            // Example: "123-456.789" becomes "123456789". Only these four separators are removed;
            // letters and other characters remain, and Trim then strips leftover whitespace such
            // as tabs.
            return id.Replace(" ", "").Replace("-", "").Replace(".", "").Replace("/", "").Trim();
        }

        /// <summary>
        /// Obtém a lista de conexões recentes do registro do Windows, ordenadas por data descendente.
        /// </summary>
        public static List<RecentConnection> GetRecentConnections()
        {
            List<RecentConnection> list = new List<RecentConnection>();
            try
            {
                // Opened read-only, so a missing key returns the empty list without creating the
                // key.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistrySubKey, false))
                {
                    if (key == null)
                        return list;

                    string[] valueNames = key.GetValueNames();
                    foreach (string name in valueNames)
                    {
                        object val = key.GetValue(name);
                        // A value that is not a string becomes null, and FromSerialized drops it.
                        string raw = val as string;
                        RecentConnection conn = FromSerialized(name, raw);
                        if (conn != null)
                        {
                            list.Add(conn);
                        }
                    }
                }

                // Ordenar por última conexão decrescente
                list.Sort((a, b) => b.LastConnected.ToUniversalTime().CompareTo(a.LastConnected.ToUniversalTime()));
            }
            catch (Exception)
            {
                // Silencia para não perturbar o rápido carregamento da tela.
            }

            // Because of the catch, an error partway through returns the entries read so far,
            // unsorted.
            return list;
        }

        /// <summary>
        /// Registra ou atualiza uma conexão bem-sucedida no topo do histórico.
        /// </summary>
        public static void RecordConnection(string targetId, string computerName = null)
        {
            if (string.IsNullOrEmpty(targetId))
                return;

            string cleanId = SanitizeId(targetId);
            // Example: "12-34" sanitizes to "1234", which has length 4 and is not recorded.
            if (cleanId.Length < 6)
                return;

            try
            {
                // CreateSubKey opens the key for writing and creates it on first use.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    if (key == null)
                        return;

                    // Se já existir a máquina, preservar o nome caso computerName não seja passado
                    string raw = key.GetValue(cleanId) as string;
                    // Name priority: the caller's name first, then the name in the existing
                    // record, then a label built from the ID.
                    string finalName = computerName;

                    if (string.IsNullOrEmpty(finalName))
                    {
                        if (!string.IsNullOrEmpty(raw))
                        {
                            RecentConnection existing = FromSerialized(cleanId, raw);
                            if (existing != null && !string.IsNullOrEmpty(existing.ComputerName))
                            {
                                // FromSerialized always fills in a default name, so any existing
                                // record supplies a name here, and the spaced label below is used
                                // only for an ID seen for the first time.
                                finalName = existing.ComputerName;
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(finalName))
                    {
                        // Derivar nome amigável do ID formatado
                        string display = cleanId.Length == 9 ? 
                            cleanId.Substring(0, 3) + " " + cleanId.Substring(3, 3) + " " + cleanId.Substring(6, 3) : 
                            (cleanId.Length == 6 ? cleanId.Substring(0, 3) + " " + cleanId.Substring(3, 3) : cleanId);
                        // Example: "123456789" gives "Computador 123 456 789", the same grouping
                        // FormattedId uses.
                        finalName = "Computador " + display;
                    }

                    RecentConnection newConn = new RecentConnection
                    {
                        TargetId = cleanId,
                        ComputerName = finalName,
                        LastConnected = DateTime.UtcNow
                    };

                    // Writing under the same value name replaces the old record, so each ID
                    // appears at most once; the timestamp is reset to now, which puts the entry at
                    // the top of the list.
                    key.SetValue(cleanId, ToSerialized(newConn), RegistryValueKind.String);

                    // Limpeza: limitar a 15 entradas
                    PruneOldEntries(key);
                }
            }
            catch (Exception)
            {
                // Falha silenciosa para não perturbar a operação principal
            }
        }

        /// <summary>
        /// Remove um computador específico do histórico local.
        /// </summary>
        public static bool RemoveConnection(string targetId)
        {
            if (string.IsNullOrEmpty(targetId))
                return false;

            string cleanId = SanitizeId(targetId);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    if (key != null)
                    {
                        // Passing false suppresses the exception for a missing value, so the
                        // method returns true even when the ID was not in the history. A false
                        // result means only empty input or a registry failure.
                        key.DeleteValue(cleanId, false);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Apaga todo o histórico de acessos remotos locais.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    if (key != null)
                    {
                        // The names are captured before any deletion, so the loop never enumerates
                        // a changing set; the key itself is kept.
                        string[] names = key.GetValueNames();
                        foreach (string name in names)
                        {
                            key.DeleteValue(name, false);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Atualiza o nome amigável (ex: "Notebook do escritório").
        /// </summary>
        public static void UpdateComputerName(string targetId, string newComputerName)
        {
            if (string.IsNullOrEmpty(targetId) || string.IsNullOrEmpty(newComputerName))
                return;

            string cleanId = SanitizeId(targetId);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    if (key == null)
                        return;

                    string raw = key.GetValue(cleanId) as string;
                    // An ID without a record gets a new entry stamped now, so renaming can add an
                    // ID to the history, and no minimum length is checked here.
                    RecentConnection conn = FromSerialized(cleanId, raw) ?? new RecentConnection { TargetId = cleanId, LastConnected = DateTime.UtcNow };
                    // A name of only whitespace trims to empty, and FromSerialized later replaces
                    // it with the default label.
                    conn.ComputerName = newComputerName.Trim();
                    key.SetValue(cleanId, ToSerialized(conn), RegistryValueKind.String);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing unless the key holds more than MaxEntries values. Values that yield no
        /// record are deleted during loading, then everything after the newest 15 by LastConnected
        /// is removed. Example: 17 values with one empty leave 16 records, and the oldest of those
        /// is deleted.
        /// </summary>
        private static void PruneOldEntries(RegistryKey key)
        {
            try
            {
                string[] valueNames = key.GetValueNames();
                if (valueNames == null || valueNames.Length <= MaxEntries)
                    return;

                List<RecentConnection> allList = new List<RecentConnection>();
                foreach (string name in valueNames)
                {
                    string raw = key.GetValue(name) as string;
                    RecentConnection conn = FromSerialized(name, raw);
                    if (conn != null)
                    {
                        allList.Add(conn);
                    }
                    else
                    {
                        // Remove entradas inválidas
                        key.DeleteValue(name, false);
                    }
                }

                // Ordenar decrescente por data de conexão
                allList.Sort((a, b) => b.LastConnected.ToUniversalTime().CompareTo(a.LastConnected.ToUniversalTime()));

                for (int i = MaxEntries; i < allList.Count; i++)
                {
                    // Deletes using the record's TargetId as the value name.
                    key.DeleteValue(allList[i].TargetId, false);
                }
            }
            catch (Exception)
            {
            }
        }

        public static string ToSerialized(RecentConnection conn)
        {
            if (conn == null)
                return string.Empty;

            // In string.Format, doubled braces produce literal braces, so only the three
            // placeholders are replaced.
            string json = "{{\"targetId\":\"{0}\",\"computerName\":\"{1}\",\"lastConnected\":\"{2}\"}}";
            string safeId = Escape(conn.TargetId);
            string safeName = Escape(conn.ComputerName);
            // Written in the round-trip "o" format in UTC, which FromSerialized parses back with
            // the invariant culture.
            string safeDate = conn.LastConnected.ToUniversalTime().ToString("o");

            return string.Format(json, safeId, safeName, safeDate);
        }

        /// <summary>
        /// fallbackId is the registry value name and supplies the ID and default name when the text
        /// lacks them. Returns null only for null or empty raw; any other text yields a record,
        /// using the sanitized name and the current UTC time for any field that cannot be read.
        /// </summary>
        public static RecentConnection FromSerialized(string fallbackId, string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return null;

            string cleanFallback = SanitizeId(fallbackId);
            RecentConnection ret = new RecentConnection
            {
                TargetId = cleanFallback,
                ComputerName = "Computador " + cleanFallback,
                LastConnected = DateTime.UtcNow
            };

            // JSON is detected by a leading brace and the legacy form by a pipe; text matching
            // neither keeps all the defaults.
            if (raw.TrimStart().StartsWith("{"))
            {
                // Suporte manual para JSON
                string jsonId = ExtractJsonField(raw, "targetId");
                string jsonName = ExtractJsonField(raw, "computerName");
                string jsonDate = ExtractJsonField(raw, "lastConnected");

                if (!string.IsNullOrEmpty(jsonId))
                    ret.TargetId = SanitizeId(jsonId);

                if (!string.IsNullOrEmpty(jsonName))
                    ret.ComputerName = jsonName;

                DateTime parsedDate;
                // AssumeUniversal treats a date without an offset as UTC, and AdjustToUniversal
                // returns it in UTC; a missing or unparsable date keeps the current time.
                if (DateTime.TryParse(jsonDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsedDate))
                {
                    ret.LastConnected = parsedDate.ToUniversalTime();
                }
            }
            else if (raw.Contains("|"))
            {
                // Suporte legado
                string[] parts = raw.Split(new[] { '|' }, 2);
                // The split limit of 2 keeps any further pipes in the date part: "Office|x|y"
                // gives the name "Office" and the date text "x|y", which fails to parse.
                if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                {
                    ret.ComputerName = parts[0];
                }

                DateTime parsedDateLegacy;
                if (parts.Length > 1 && DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsedDateLegacy))
                {
                    ret.LastConnected = parsedDateLegacy.ToUniversalTime();
                }
            }

            return ret;
        }

        private static string ExtractJsonField(string json, string field)
        {
            try
            {
                // Matches only the compact form "field":"value" with no whitespace around the
                // colon, as ToSerialized writes it. The search ignores case and takes the first
                // occurrence anywhere in the text.
                string search = "\"" + field + "\":\"";
                int start = json.IndexOf(search, StringComparison.OrdinalIgnoreCase);
                if (start == -1)
                    return string.Empty;

                int valStart = start + search.Length;
                StringBuilder sb = new StringBuilder();
                for (int i = valStart; i < json.Length; i++)
                {
                    char c = json[i];
                    // Undoes Escape and the common JSON escapes. An unknown escape is kept as the
                    // backslash plus its character, and a lone backslash at the very end is
                    // appended as is.
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        char next = json[++i];
                        if (next == '"') sb.Append('"');
                        else if (next == '\\') sb.Append('\\');
                        else if (next == 'n') sb.Append('\n');
                        else if (next == 'r') sb.Append('\r');
                        else if (next == 't') sb.Append('\t');
                        else
                        {
                            sb.Append('\\');
                            sb.Append(next);
                        }
                    }
                    else if (c == '"')
                    {
                        // An unescaped quote ends the value; if none is found, the rest of the
                        // text is returned.
                        return sb.ToString();
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string Escape(string val)
        {
            if (string.IsNullOrEmpty(val))
                return string.Empty;
            // Backslashes are doubled first so the ones added before quotes are not doubled again.
            // Line breaks are dropped rather than escaped, so names stay on one line.
            return val.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }
    }
}
