using System;
using System.Collections.Generic;

namespace PriveVel
{
    /// <summary>Jeden skrót klienta: klawisz i to, co pod nim jest (czar, przedmiot, akcja klienta).</summary>
    public sealed class HotkeyAction
    {
        public string Key;
        public string Action;           // akcja klienta, np. GoNorth, Logout, AttackNextTarget
        public string What;             // opis po polsku
        public string UseType;          // UseOnYourself, UseOnTarget, Equip, SelectUseTarget...
        public string SpellWords;
        public ActionKind Kind;
        public int ItemId;
        public int SuggestedCooldown;   // ms
        public SpellInfo Spell;
        public bool Live;               // z paska akcji odczytanego z gry

        /// <summary>Movement, logout and other client actions the bot must never press.</summary>
        public bool IsForbidden
        {
            get { return Kind == ActionKind.Movement || (Kind == ActionKind.ClientAction && Action != "AttackNextTarget"); }
        }

        /// <summary>Whether a rule may pick this action.</summary>
        public bool Selectable { get { return !IsForbidden; } }
    }

    /// <summary>Skróty klienta z jego pliku ustawień (oba tryby czatu) i z paska akcji gry.</summary>
    public sealed class ClientHotkeys
    {
        public string SetName;
        public bool ChatModeOn;
        public List<HotkeyAction> ChatOff = new List<HotkeyAction>();
        public List<HotkeyAction> ChatOn = new List<HotkeyAction>();
        public DateTime FileTime;

        public int LiveButtons { get { throw new NotImplementedException(); } }

        public static ClientHotkeys Load(string path, out string error) { throw new NotImplementedException(); }
        /// <summary>"spell:&lt;words&gt;", "item:&lt;id&gt;", or "" for client actions and nothing.</summary>
        public static string IdentOf(HotkeyAction a)
        {
            if (a == null) return "";
            if (!string.IsNullOrEmpty(a.SpellWords)) return "spell:" + a.SpellWords;
            if (a.ItemId > 0) return "item:" + a.ItemId;
            return "";
        }
        public ClientHotkeys WithLive(List<ActionButtonLive> buttons) { throw new NotImplementedException(); }
        public IEnumerable<HotkeyAction> For(bool chatOn) { return chatOn ? ChatOn : ChatOff; }
        public HotkeyAction Find(string key, bool chatOn) { throw new NotImplementedException(); }
        public HotkeyAction Resolve(string key, bool chatOn) { throw new NotImplementedException(); }
        public int EquipItem(string key, bool chatOn) { throw new NotImplementedException(); }
        public int KnownCooldownMs(string key, bool chatOn) { throw new NotImplementedException(); }
        public string KeyForAction(string action, bool chatOn) { throw new NotImplementedException(); }
        public string KeyForIdent(string ident, bool chatOn) { throw new NotImplementedException(); }
        public bool IsForbiddenKey(string key) { throw new NotImplementedException(); }
        public bool IsKnownKey(string key) { throw new NotImplementedException(); }
    }

    /// <summary>Klawisz z modyfikatorami, rozebrany z nazwy, jaką zapisuje klient.</summary>
    public sealed class KeyStroke
    {
        public bool Ctrl, Shift, Alt, Extended;
        public System.Windows.Forms.Keys Vk;

        public bool IsValid { get { throw new NotImplementedException(); } }
        public bool IsArrowOrNumpadMove { get { throw new NotImplementedException(); } }
        public bool IsHardBlocked { get { throw new NotImplementedException(); } }
        public bool TypesText { get { throw new NotImplementedException(); } }

        public static KeyStroke Parse(string text) { throw new NotImplementedException(); }
    }

    /// <summary>Kolejność na listach klawiszy.</summary>
    public static class KeyOrder
    {
        public static int Group(ActionKind kind) { throw new NotImplementedException(); }
        public static string KeySort(string key) { throw new NotImplementedException(); }
    }
}
