using ChatManagerShared;
using Xunit;
using static ObveTra.Tests.AgentFixture;

namespace ObveTra.Tests
{
    /// <summary>
    /// Shares the Agent fixture and runs serially with the other tests that change Program state.
    /// </summary>
    [Collection("Agent")]
    public class ContactsTests
    {
        [Fact]
        public async Task GetContactGroupListsTheTelegramContacts()
        {
            await Program.GetContactGroup();
            // Contacts come back in the fixture's order, Budi then Andi.
            Assert.Equal(new[] { "Budi", "Andi" }, HelperShared.CrmLeadPlus.Select(c => c.FirstName));
            Assert.Equal("+6281300000002", HelperShared.CrmLeadPlus[0].Phone);
            Assert.All(HelperShared.CrmLeadPlus, c => Assert.Equal("Grab API", c.GroupLabel));
        }

        [Fact]
        public async Task GetDialogsFillsTheChatListAndTheStatusLine()
        {
            var form = new Form1();
            var chats = await Program.GetDialogs(form);
            Assert.Same(chats, Program.LstChats);
            Assert.Contains(chats, c => c.Id == Budi && c.Name == "Budi Santoso");
            Assert.Contains(chats, c => c.Name == "Tim Sales");
            Assert.Equal($"LoadContact: {chats.Count}", form.Controls[0].Text);

            // With IsCryptID, ids become 0..n-1 and images become img/N.png. Cfg is shared, so the
            // flag is reset in finally.
            Program.Cfg.IsCryptID = true;
            try
            {
                chats = await Program.GetDialogs(form);
                Assert.Equal(Enumerable.Range(0, chats.Count).Select(i => (long)i), chats.Select(c => c.Id).OrderBy(i => i));
                Assert.All(chats, c => Assert.Matches(@"^img/\d+\.png$", c.Img));
            }
            finally
            {
                Program.Cfg.IsCryptID = false;
            }
        }
    }
}
