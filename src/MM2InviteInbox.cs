/*
 * Holds at most one pending code and remembers the last accepted one, so the same link delivered
 * again is ignored until Cancel. Take hands the code out only when the lobby is ready and no party
 * or match is active.
 */
namespace Moonmail2
{
    /// <summary>Holds one pending invite code until the lobby can adopt it safely.</summary>
    public sealed class MM2InviteInbox
    {
        string pending;
        string last;

        public bool Offer(string raw)
        {
            string code = MM2InviteRouting.Parse(raw);
            if (code == null || code == last) return false;
            last = code; pending = code; return true;
        }

        public string Take(bool lobbyReady, bool partyOrMatchActive)
        {
            if (!lobbyReady || partyOrMatchActive)
                return null;
            string code = pending;
            pending = null;
            return code;
        }

        public void Cancel()
        {
            pending = null;
            last = null;
        }
    }
}
