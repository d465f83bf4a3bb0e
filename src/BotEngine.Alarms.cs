using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriveVel
{
    /// <summary>Alarmy, śmierć, samokontrola i samokalibracja pola celu.</summary>
    public sealed partial class BotEngine
    {
        private readonly HashSet<string> _alarmOn = new HashSet<string>();               // warunki, które już zaalarmowały
        private readonly Dictionary<string, DateTime> _alarmAt = new Dictionary<string, DateTime>();
        private bool _dead;

        // Samokontrola i samokalibracja pola celu.
        private DateTime? _pressAt;              // ostatnie własne Attack Next
        private bool _readPending;               // odczyt po tym naciśnięciu jeszcze niezapisany
        private bool _followLogged, _confirmLogged, _calDone;
        private readonly List<CalRead> _calReads = new List<CalRead>();

        /// <summary>Surowe obiekty i stworzenia z jednej klatki (przed pierwszym lub po naciśnięciu).</summary>
        private sealed class CalRead
        {
            public byte[] Storage, Player;
            public HashSet<ulong> Ids, Addresses;
        }

        /// <summary>Client vanished while attached: the engine stops and says so.</summary>
        public void ClientClosed(Profile profile)
        {
            bool was = Enabled;
            Enabled = false;
            ResetTargetWatch();
            _alarmOn.Clear();
            _dead = false;
            string who = profile == null || string.IsNullOrEmpty(profile.Character) ? "" : " (" + profile.Character + ")";
            string text = "Klient gry" + who + " został zamknięty — bot zatrzymany.";
            Log?.Invoke(text);
            if (was) Alarm?.Invoke(text);
        }

        /// <summary>The same alarm check the loop runs every frame, with the time from Now.</summary>
        public void CheckAlarmsForTest(Snapshot s, Profile profile) { CheckAlarms(s, profile); }

        /// <summary>Alarms and death; the loop calls it every frame, before acting.</summary>
        private void CheckAlarms(Snapshot s, Profile p)
        {
            if (s == null || !s.Valid || p == null) return;
            if (s.MaxHp > 0 && s.Hp <= 0)
            {
                // Śmierć: jeden alarm, także w czasie wyciszenia; bot się zatrzymuje.
                if (!_dead)
                {
                    _dead = true;
                    Enabled = false;
                    string who = string.IsNullOrEmpty(p.Character) ? "Postać" : "Postać " + p.Character;
                    Log?.Invoke(who + " zginęła — bot zatrzymany.");
                    Alarm?.Invoke(who + " zginęła! Bot zatrzymany.");
                }
                return;
            }
            _dead = false;
            if (!p.RunAlarms) { _alarmOn.Clear(); return; }

            AlarmSettings a = p.Alarms;
            HashSet<string> now = new HashSet<string>();
            bool muted = Now() < MutedUntil;
            Action<string, bool, string> raise = (key, cond, text) =>
            {
                if (!cond) return;
                now.Add(key);
                if (muted || _alarmOn.Contains(key)) return;
                _alarmOn.Add(key);
                // Warunek, który migał (zniknął na chwilę), nie alarmuje ponownie przez 30 s.
                DateTime last;
                if (_alarmAt.TryGetValue(key, out last) && Now() - last < TimeSpan.FromSeconds(30)) return;
                _alarmAt[key] = Now();
                Alarm?.Invoke(text);
            };

            int hpBelow = LowHpAlarmPct(p);
            raise("hp", a.LowHp && s.MaxHp > 0 && s.HpPercent < hpBelow, "Mało HP: " + s.HpPercent + "% (alarm poniżej " + hpBelow + "%).");
            raise("mana", a.LowMana && s.MaxMana > 0 && s.ManaPercent < a.LowManaPct, "Mało many: " + s.ManaPercent + "% (alarm poniżej " + a.LowManaPct + "%).");
            raise("cap", a.LowCap && s.Capacity < a.LowCapValue, "Mało capu: " + s.Capacity + " (alarm poniżej " + a.LowCapValue + ").");
            raise("stamina", a.LowStamina && s.Stamina < a.LowStaminaHours * 60,
                  "Niska stamina: " + s.Stamina / 60 + ":" + (s.Stamina % 60).ToString("00") + " (alarm poniżej " + a.LowStaminaHours + " h).");
            // Obserwowani gracze i potwory: każde imię osobno, także w strefie ochronnej.
            foreach (CreatureInfo c in s.OnScreen())
            {
                if (string.IsNullOrEmpty(c.Name)) continue;
                if (c.Kind == CreatureKind.Player)
                    raise("gracz:" + c.Name.ToLowerInvariant(), a.WatchPlayers && Listed(a.WatchPlayerNames, c.Name), "Na ekranie gracz z listy: " + c.Name);
                else if (c.Kind == CreatureKind.Monster)
                    raise("potwór:" + c.Name.ToLowerInvariant(), a.WatchMonsters && Listed(a.WatchMonsterNames, c.Name), "Na ekranie potwór z listy: " + c.Name);
            }
            _alarmOn.IntersectWith(now);
        }

        /// <summary>
        /// Low HP alarm threshold: below the lowest enabled heal rule (the last heal has not
        /// helped), 30% without heal rules.
        /// </summary>
        private static int LowHpAlarmPct(Profile p)
        {
            return p.Heal.Where(h => h != null && h.Enabled && !string.IsNullOrEmpty(h.Key) && h.HpBelow > 0)
                        .Select(h => h.HpBelow).DefaultIfEmpty(30).Min();
        }

        /// <summary>
        /// Called by Act every frame (before targeting) while targeting is on: watches where the
        /// target shows up after the engine's own Attack Next presses (self-check, calibration).
        /// </summary>
        private void WatchTargetField(Snapshot s)
        {
            if (_pressAt == null || s == null || !s.Valid) return;
            if (s.Target != null && s.Target != s.Me)
            {
                // Cel jest tam, gdzie mówią offsety: pole potwierdzone, kalibracja zbędna.
                TargetFieldConfirmed = true;
                if (!_confirmLogged) Log?.Invoke("Samokontrola: cel widoczny w polu celu (+0x" + Offsets.StorageAttackId.ToString("X") + ") — pole potwierdzone.");
                _confirmLogged = true;
                _calReads.Clear();
                _readPending = false;
                return;
            }
            CreatureInfo follow = s.FollowId == 0 ? null : s.Creatures.FirstOrDefault(c => c != null && c.Id == s.FollowId && c != s.Me);
            if (follow != null && !_followLogged)
            {
                // Od 1.3.3 bez automatycznej zamiany pól: tylko wpis w dzienniku.
                _followLogged = true;
                Log?.Invoke("Samokontrola: po Attack Next cel (" + follow.Name + ") pojawił się w polu follow, nie w polu celu — sprawdź plik offsetów.");
            }
            // Odczyt po naciśnięciu: najpóźniej przy następnym naciśnięciu, wcześniej po 0,5 s.
            if (_readPending && Now() - _pressAt.Value >= TimeSpan.FromMilliseconds(500)) AddCalRead(s);
        }

        /// <summary>Called by targeting right after it pressed Attack Next.</summary>
        private void TargetPressed(Snapshot s)
        {
            // Ta klatka to stan sprzed tego naciśnięcia: punkt wyjścia albo odczyt po poprzednim.
            if (!TargetFieldConfirmed && (_readPending || _calReads.Count == 0)) AddCalRead(s);
            _pressAt = Now();
            _readPending = true;
        }

        private void ResetTargetWatch()
        {
            _pressAt = null;
            _readPending = false;
            _calReads.Clear();
        }

        /// <summary>
        /// Stores the raw objects of one frame and, after three presses, looks for a field that
        /// held a creature (id or address) after each of them and changed over them.
        /// </summary>
        private void AddCalRead(Snapshot s)
        {
            _readPending = false;
            if (_calDone || TargetFieldConfirmed || s == null || (s.StorageRaw == null && s.PlayerRaw == null)) return;
            uint me = s.Me != null ? s.Me.Id : s.PlayerId;
            IEnumerable<CreatureInfo> others = s.Creatures.Where(c => c != null && c.Id != me && c != s.Me);
            _calReads.Add(new CalRead
            {
                Storage = (byte[])s.StorageRaw?.Clone(), Player = (byte[])s.PlayerRaw?.Clone(),
                Ids = new HashSet<ulong>(others.Select(c => (ulong)c.Id)),
                Addresses = new HashSet<ulong>(others.Where(c => c.Address != 0).Select(c => c.Address))
            });
            if (_calReads.Count > 4) _calReads.RemoveAt(0);
            int n = _calReads.Count - 1;    // naciśnięcia z odczytem w oknie
            if (n < 3)
            {
                CalibrationDebug = "naciśnięć z odczytem: " + n + ", pole +0x" + Offsets.StorageAttackId.ToString("X") + " bez celu";
                return;
            }
            List<string> found = new List<string>();
            int obj = 0, off = 0;
            bool ptr = false;
            for (int o = 0; o < 2; o++)
                foreach (bool isPtr in new[] { false, true })
                {
                    byte[] last = Raw(_calReads[n], o);
                    for (int i = 0; last != null && i + (isPtr ? 8 : 4) <= last.Length; i += 4)
                    {
                        ulong[] v = _calReads.Select(r => Value(Raw(r, o), i, isPtr)).ToArray();
                        bool follows = Enumerable.Range(1, 3).All(k => (isPtr ? _calReads[k].Addresses : _calReads[k].Ids).Contains(v[k]));
                        if (!follows || v.Distinct().Count() < 2) continue;
                        if (found.Count == 0) { obj = o; off = i; ptr = isPtr; }
                        found.Add(FieldName(o, i, isPtr));
                    }
                }
            CalibrationDebug = "3 naciśnięcia, pole +0x" + Offsets.StorageAttackId.ToString("X") + " bez celu; pola idące za celem: " +
                               (found.Count == 0 ? "brak" : string.Join(", ", found.Take(5)));
            if (found.Count == 0) return;
            _calDone = true;
            CalibratedTargetField = found[0];
            if (!CalibrationAdopts)
            {
                Log?.Invoke("Samokalibracja: cel widać w polu " + found[0] + " (nieprzyjęte). " + CalibrationDebug);
                return;
            }
            Offsets.TargetObj = obj;
            Offsets.StorageAttackId = off;
            Offsets.TargetIsPtr = ptr ? 1 : 0;
            Log?.Invoke("Samokalibracja: pole celu to " + found[0] + " — przyjęte. " + CalibrationDebug);
            SaveCalibration(OffsetsFile ?? Offsets.DefaultFile);
        }

        private static byte[] Raw(CalRead r, int obj) { return obj == 0 ? r.Storage : r.Player; }

        private static ulong Value(byte[] raw, int at, bool isPtr)
        {
            if (raw == null || at + (isPtr ? 8 : 4) > raw.Length) return 0;
            return isPtr ? BitConverter.ToUInt64(raw, at) : BitConverter.ToUInt32(raw, at);
        }

        private static string FieldName(int obj, int off, bool isPtr)
        {
            return (obj == 0 ? "TCreatureStorage" : "TPlayerData") + "+0x" + off.ToString("X") + (isPtr ? " (adres)" : " (ID)");
        }

        /// <summary>Writes the adopted field to the offsets file, keeping the hand-written lines.</summary>
        private void SaveCalibration(string path)
        {
            try
            {
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                string[] ours = { "TargetObj", "StorageAttackId", "TargetIsPtr" };
                lines.RemoveAll(l =>
                {
                    string t = l.TrimStart(), name, value;
                    return t.StartsWith(Offsets.OldCalibrationHeader, StringComparison.Ordinal) ||
                           t.StartsWith(Offsets.CalibrationHeader, StringComparison.Ordinal) ||
                           (Offsets.Split(l, out name, out value) && (ours.Contains(name, StringComparer.OrdinalIgnoreCase) || Offsets.IsSwapMarker(l)));
                });
                lines.Add(Offsets.CalibrationHeader + " (" + Now().ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ")");
                lines.Add("TargetObj=" + Offsets.TargetObj);
                lines.Add("StorageAttackId=0x" + Offsets.StorageAttackId.ToString("X"));
                lines.Add("TargetIsPtr=" + Offsets.TargetIsPtr);
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                Log?.Invoke("Nie zapisano pliku offsetów: " + ex.Message);
            }
        }
    }
}
