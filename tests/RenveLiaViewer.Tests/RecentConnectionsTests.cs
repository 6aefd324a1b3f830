/*
 * Checks RecentConnectionsManager's history of computers connected to, which it keeps as values
 * under a registry key in HKEY_CURRENT_USER, one value per target ID. The tests record, rename,
 * remove and clear entries through the manager. They also write values straight into the key, to
 * see how the manager handles entries in an older format, unreadable values and a list over its
 * size limit.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace MeshAssistant.Tests
{
    public class RecentConnectionsTests
    {
        /// <summary>
        /// Runs before each test, since xUnit creates a new instance per test, so history from one
        /// test does not reach the next.
        /// </summary>
        public RecentConnectionsTests()
        {
            Ui.ResetRegistry();
        }

        [Fact]
        public void RecordRenameRemoveAndClearKeepTheHistory()
        {
            // "12" must not be recorded. The dashed ID is stored without its dashes, given a
            // default name, and shown in groups of three.
            RecentConnectionsManager.RecordConnection("12", null);
            RecentConnectionsManager.RecordConnection("123-456-789", null);
            var only = Assert.Single(RecentConnectionsManager.GetRecentConnections());
            Assert.Equal("123456789", only.TargetId);
            Assert.Equal("Computador 123 456 789", only.ComputerName);
            Assert.Equal("123 456 789", only.FormattedId);

            // UpdateComputerName accepts the spaced form of the ID and trims the name, but the
            // quotes and backslash must survive storage and reading back.
            RecentConnectionsManager.UpdateComputerName("123 456 789", " Caixa \"2\" \\ loja ");
            // Recording an ID again keeps the name already set for it, and the list comes back
            // newest first.
            RecentConnectionsManager.RecordConnection("123456789", null);
            RecentConnectionsManager.RecordConnection("654321", null);
            var list = RecentConnectionsManager.GetRecentConnections();
            Assert.Equal(new[] { "654321", "123456789" }, list.Select(c => c.TargetId));
            Assert.Equal("Caixa \"2\" \\ loja", list[1].ComputerName);

            // RemoveConnection also accepts the dashed form and returns true when it finds the
            // entry.
            Assert.True(RecentConnectionsManager.RemoveConnection("654-321"));
            Assert.Equal("123456789", Assert.Single(RecentConnectionsManager.GetRecentConnections()).TargetId);
            RecentConnectionsManager.ClearAll();
            Assert.Empty(RecentConnectionsManager.GetRecentConnections());
        }

        [Fact]
        public void MoreThanFifteenEntriesKeepTheNewestAndDropUnreadableValues()
        {
            // A DWORD value is not a readable entry, and it must be dropped both from the list and
            // from the key.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RecentConnectionsManager.RegistrySubKey))
                key.SetValue("999999999", 7, RegistryValueKind.DWord);
            for (int i = 0; i < 16; i++)
            {
                RecentConnectionsManager.RecordConnection((100000100 + i).ToString(), null);
                // The short sleep spaces the records in time, so newest first has only one answer.
                System.Threading.Thread.Sleep(2);
            }
            var ids = RecentConnectionsManager.GetRecentConnections().Select(c => c.TargetId).ToList();
            // Sixteen records with a cap of 15 drop the oldest, 100000100. The key's value count
            // shows that the dropped entry and the DWORD are deleted from the registry, not just
            // hidden from the list.
            Assert.Equal(15, ids.Count);
            Assert.Equal("100000115", ids[0]);
            Assert.DoesNotContain("100000100", ids);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RecentConnectionsManager.RegistrySubKey))
                Assert.Equal(15, key.GetValueNames().Length);
        }

        [Fact]
        public void TheLegacyNameAndDateFormatIsStillRead()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RecentConnectionsManager.RegistrySubKey))
            {
                // The older format stores name|date under the dashed ID; the date must be read as
                // UTC, and the ID must come back without dashes.
                key.SetValue("111-222-333", "Servidor|2026-10-22 09:12:00", RegistryValueKind.String);
                key.SetValue("444555666", "{\"computerName\":\"Recepção\",\"lastConnected\":\"not a date\"}", RegistryValueKind.String);
            }
            var list = RecentConnectionsManager.GetRecentConnections();
            Assert.Equal(2, list.Count);
            // The JSON entry with an unreadable date is still kept, and it is listed ahead of the
            // entry that has a valid date.
            Assert.Equal("444555666", list[0].TargetId);
            Assert.Equal("Recepção", list[0].ComputerName);
            Assert.Equal("111222333", list[1].TargetId);
            Assert.Equal("Servidor", list[1].ComputerName);
            Assert.Equal(new DateTime(2026, 10, 22, 9, 12, 0, DateTimeKind.Utc), list[1].LastConnected);
        }
    }
}
