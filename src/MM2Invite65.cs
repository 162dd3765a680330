/*
 * Creates one persistent host that gathers invite links from app launch and from later deep-link
 * activations, then opens each accepted code in the menu once the lobby can take it. The inbox
 * parses and deduplicates each URL. Update polls every frame until a menu exists and the session
 * state allows it, then calls OpenInvite. It keeps the code in handled until the session adopts it
 * or drops it.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Receives HTTPS app-link and legacy invite codes.</summary>
    public sealed class MM2Invite65 : MonoBehaviour
    {
        static MM2Invite65 instance;
        MM2InviteInbox inbox = new MM2InviteInbox();
        bool pending;
        string handled;
        MM2Menu menu;

        public static string Parse(string url) { return MM2InviteRouting.Parse(url); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach()
        {
            if (instance != null) return;
            GameObject host = new GameObject("Moon Mail invitations");
            DontDestroyOnLoad(host); host.AddComponent<MM2Invite65>();
        }
        void Awake()
        {
            // Later copies destroy themselves, so only one instance subscribes to deep links.
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            Application.deepLinkActivated += Activated;
            // Feeds in the launch URL as well; an empty or non-invite URL parses to null and is
            // ignored.
            Activated(Application.absoluteURL);
        }
        void Activated(string url)
        { if (inbox.Offer(url)) pending = true; }
        public static bool LobbyReady(MM2Menu.Page page)
        { return page == MM2Menu.Page.Main || page == MM2Menu.Page.Online; }
        public static bool PartyOrMatchActive(bool onlineMatch, bool busy,
            bool connected, int players)
        { return onlineMatch || busy || (connected && players > 1); }
        void Update()
        {
            if (!pending && handled == null) return;
            if (menu == null) menu = FindFirstObjectByType<MM2Menu>();
            if (menu == null) return;
            MM2OnlineSession online = menu.Online;
            if (handled != null)
            {
                bool adopted = online != null &&
                    MM2OnlineCode.Normalize(online.YourCode) == handled;
                // The handoff ends once the session neither owns the code nor is busy. Cancel is
                // skipped while a newer code is pending, because it would drop that code.
                if (online == null || (!online.Busy && !adopted))
                { if (!pending) inbox.Cancel(); handled = null; }
                if (!pending) return;
            }
            bool matchReady = online != null && online.MatchReady,
                busy = online != null && online.Busy,
                connected = online != null && online.Connected;
            int players = online != null ? online.Players : 0;
            // While blocked, Take returns null and leaves the code pending, so it is tried again
            // next frame.
            string code = inbox.Take(LobbyReady(menu.Current),
                PartyOrMatchActive(matchReady, busy, connected, players));
            if (code == null) return;
            pending = false; handled = code; menu.OpenInvite(code);
        }
        void OnDestroy()
        {
            if (instance != this) return;
            instance = null;
            Application.deepLinkActivated -= Activated;
        }
    }
}
