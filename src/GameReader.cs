using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PriveVel
{
    /// <summary>Przycisk paska akcji odczytany z pamięci gry.</summary>
    public sealed class ActionButtonLive
    {
        public int Bar, Button;
        public int Kind;        // 1 czar, 2 przedmiot, 3 tekst
        public int SpellId, ItemId, UseCode;
        public string Text;

        public override string ToString()
        {
            return Bar + "." + Button + ":" + Kind + ":" + SpellId + ":" + ItemId + ":" + UseCode + ":" + Text;
        }
    }

    /// <summary>Czyta pamięć klienta: postać, stworzenia, cel, ekwipunek i pasek akcji.</summary>
    public sealed class GameReader : IDisposable
    {
        private const int RawSize = 512;        // tyle bajtów obiektu dostaje samokalibracja
        private const int MaxCreatures = 2000;
        private const int MaxButtons = 500;
        private const string NotLogged = "Brak zalogowanej postaci — zaloguj się w kliencie.";
        private const string NoAccess = "Brak dostępu do pamięci klienta — uruchom PRIVEVEL jako administrator.";
        private const string ReadFailed = "Nie można odczytać pamięci klienta — klient zamknięty albo inna wersja (sprawdź offsety.txt).";

        private IntPtr _handle;
        private readonly long _module;

        private GameReader(IntPtr handle, long module)
        {
            _handle = handle;
            _module = module;
        }

        /// <summary>
        /// Opens the client process for reading, finds its main module and loads the offsets file.
        /// Never throws: on failure returns null and a Polish reason in error.
        /// </summary>
        public static GameReader Attach(int pid, out string error)
        {
            error = null;
            IntPtr h = Native.OpenProcess(Native.PROCESS_VM_READ | Native.PROCESS_QUERY_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
            {
                error = Marshal.GetLastWin32Error() == 5 ? NoAccess : Gone(pid);
                return null;
            }
            try
            {
                long module = 0;
                try
                {
                    using (var p = Process.GetProcessById(pid))
                        module = p.MainModule.BaseAddress.ToInt64();
                }
                catch (ArgumentException) { error = Gone(pid); }
                catch (InvalidOperationException) { error = Gone(pid); }
                catch (Win32Exception ex) { error = ex.NativeErrorCode == 5 ? NoAccess : "Nieobsługiwany klient — nie można odczytać jego modułu (" + ex.Message + ")."; }
                if (error != null) { Native.CloseHandle(h); return null; }

                // Układ pamięci jest opisany tylko dla klienta 64-bitowego.
                if (Native.IsWow64Process(h, out bool wow64) && wow64)
                {
                    Native.CloseHandle(h);
                    error = "Nieobsługiwany klient (32-bitowy) — PRIVEVEL czyta tylko klienta 64-bitowego.";
                    return null;
                }

                Offsets.LoadOverrides(Offsets.DefaultFile);

                // Wskaźniki na obiekty gry muszą dać się odczytać, inaczej to inna wersja klienta.
                var r = new GameReader(h, module);
                if (!r.ReadPtr(module + Offsets.StorageBase, out _) || !r.ReadPtr(module + Offsets.PlayerBase, out _))
                {
                    r.Dispose();
                    error = "Nieobsługiwana wersja klienta — nie znaleziono danych gry. Uzupełnij plik offsetów (offsety.txt).";
                    return null;
                }
                Logger.Write("Podlaczono do klienta PID " + pid + ", modul 0x" + module.ToString("X"));
                return r;
            }
            catch (Exception ex)
            {
                // Attach runs off the UI thread, so nothing may escape it.
                Logger.Error("podlaczanie", ex);
                Native.CloseHandle(h);
                error = "Nie udało się podłączyć do klienta: " + ex.Message;
                return null;
            }
        }

        private static string Gone(int pid) { return "Klient został zamknięty (proces " + pid + " już nie istnieje)."; }

        /// <summary>
        /// One reading of the client: the character from TPlayerData, the creatures from
        /// TCreatureStorage, the attack and follow targets as Offsets says, the inventory and the
        /// raw objects. Valid is false, with Problem set, when no character is logged in or the
        /// memory cannot be read.
        /// </summary>
        public Snapshot Read()
        {
            if (!ReadPtr(_module + Offsets.PlayerBase, out long plAddr)) return Invalid(ReadFailed);
            if (plAddr == 0) return Invalid(NotLogged);
            byte[] pl = ReadBytes(plAddr, Span(RawSize, Offsets.PlayerId, Offsets.PlayerHp, Offsets.PlayerMaxHp,
                Offsets.PlayerMana, Offsets.PlayerMaxMana, Offsets.PlayerExperience, Offsets.PlayerLevel, Offsets.PlayerSoul,
                Offsets.PlayerCapacity, Offsets.PlayerStamina, Offsets.PlayerFlags, Offsets.PlayerVocation,
                Offsets.PlayerInventory, Offsets.StorageAttackId, Offsets.StorageFollowId));
            if (pl == null) return Invalid(ReadFailed);

            var s = new Snapshot();
            s.PlayerId = U32(pl, Offsets.PlayerId);
            s.MaxHp = I32(pl, Offsets.PlayerMaxHp);
            if (s.PlayerId == 0 || s.MaxHp <= 0) return Invalid(NotLogged);
            s.Hp = I32(pl, Offsets.PlayerHp);
            s.Mana = I32(pl, Offsets.PlayerMana);
            s.MaxMana = I32(pl, Offsets.PlayerMaxMana);
            s.Experience = I64(pl, Offsets.PlayerExperience);
            s.Level = I32(pl, Offsets.PlayerLevel);
            s.Soul = I32(pl, Offsets.PlayerSoul);
            s.Capacity = I32(pl, Offsets.PlayerCapacity);
            s.Stamina = I32(pl, Offsets.PlayerStamina);
            s.States = (PlayerStates)U32(pl, Offsets.PlayerFlags);
            s.VocationName = SpellInfo.BaseVoc(Text(pl, Offsets.PlayerVocation, 32));
            // Sloty 1–10 leżą po kolei; indeks 0 tablic zostaje pusty.
            for (int slot = 1; slot < s.SlotItem.Length; slot++)
            {
                s.SlotItem[slot] = I32(pl, Offsets.PlayerInventory + (slot - 1) * 4);
                s.Slots[slot] = s.SlotItem[slot] != 0;
            }
            s.InventoryKnown = true;

            if (!ReadPtr(_module + Offsets.StorageBase, out long stAddr) || stAddr == 0) return Invalid(ReadFailed);
            byte[] st = ReadBytes(stAddr, Span(RawSize, Offsets.StorageList, Offsets.StorageCount,
                Offsets.StorageAttackId, Offsets.StorageFollowId));
            if (st == null) return Invalid(ReadFailed);
            ReadCreatures(st, s.Creatures);
            s.Me = s.Creatures.FirstOrDefault(c => c.Id == s.PlayerId);
            if (s.Me == null) return Invalid("Postaci nie ma jeszcze na liście stworzeń — trwa logowanie?");

            byte[] target = Offsets.TargetObj == 1 ? pl : st;
            s.AttackId = TargetId(target, Offsets.StorageAttackId, s.Creatures);
            s.FollowId = TargetId(target, Offsets.StorageFollowId, s.Creatures);
            s.StorageRaw = new byte[RawSize];
            s.PlayerRaw = new byte[RawSize];
            Array.Copy(st, s.StorageRaw, RawSize);
            Array.Copy(pl, s.PlayerRaw, RawSize);
            s.Valid = true;
            return s;
        }

        private static Snapshot Invalid(string problem) { return new Snapshot { Valid = false, Problem = problem }; }

        /// <summary>The creatures behind TCreatureStorage's pointer array; unreadable entries are skipped.</summary>
        private void ReadCreatures(byte[] st, List<CreatureInfo> list)
        {
            long arr = I64(st, Offsets.StorageList);
            int n = Math.Min(I32(st, Offsets.StorageCount), MaxCreatures);
            if (arr == 0 || n <= 0) return;
            byte[] ptrs = ReadBytes(arr, n * 8);
            if (ptrs == null) return;
            int size = Span(0, Offsets.CreatureId, Offsets.CreatureName, Offsets.CreatureX, Offsets.CreatureY,
                Offsets.CreatureZ, Offsets.CreatureType, Offsets.CreatureHp);
            for (int i = 0; i < n; i++)
            {
                long a = BitConverter.ToInt64(ptrs, i * 8);
                byte[] c = a == 0 ? null : ReadBytes(a, size);
                if (c == null) continue;
                uint id = U32(c, Offsets.CreatureId);
                if (id == 0) continue;
                int kind = I32(c, Offsets.CreatureType);
                list.Add(new CreatureInfo
                {
                    Id = id,
                    Name = Text(c, Offsets.CreatureName, 32),
                    X = I32(c, Offsets.CreatureX),
                    Y = I32(c, Offsets.CreatureY),
                    Z = I32(c, Offsets.CreatureZ),
                    Kind = kind >= 0 && kind <= 3 ? (CreatureKind)kind : CreatureKind.Monster,
                    HpPercent = Math.Max(0, Math.Min(100, I32(c, Offsets.CreatureHp))),
                    Address = (ulong)a,
                });
            }
        }

        /// <summary>A target field: the id itself, or (TargetIsPtr) a creature address mapped back to its id.</summary>
        private static uint TargetId(byte[] obj, int offset, List<CreatureInfo> creatures)
        {
            if (Offsets.TargetIsPtr != 1) return U32(obj, offset);
            ulong p = (ulong)I64(obj, offset);
            if (p == 0) return 0;
            var c = creatures.FirstOrDefault(x => x.Address == p);
            return c == null ? 0 : c.Id;
        }

        /// <summary>The action buttons the game holds (TActionBar); an empty list when they cannot be read.</summary>
        public List<ActionButtonLive> ReadActionBar()
        {
            var list = new List<ActionButtonLive>();
            if (!ReadPtr(_module + Offsets.ActionBarBase, out long bar) || bar == 0) return list;
            byte[] head = ReadBytes(bar, Span(0, Offsets.ActionBarList, Offsets.ActionBarCount));
            if (head == null) return list;
            long arr = I64(head, Offsets.ActionBarList);
            int n = Math.Min(I32(head, Offsets.ActionBarCount), MaxButtons);
            int size = Offsets.ButtonSize;
            if (arr == 0 || n <= 0 || size <= 0) return list;
            byte[] recs = ReadBytes(arr, n * size);
            if (recs == null) return list;
            for (int i = 0; i < n; i++)
            {
                int o = i * size;
                int kind = I32(recs, o + Offsets.ButtonKind);
                if (kind < 1 || kind > 3) continue;          // pusty przycisk
                list.Add(new ActionButtonLive
                {
                    Bar = I32(recs, o + Offsets.ButtonBar),
                    Button = I32(recs, o + Offsets.ButtonIndex),
                    Kind = kind,
                    SpellId = I32(recs, o + Offsets.ButtonSpellId),
                    ItemId = I32(recs, o + Offsets.ButtonItemId),
                    UseCode = I32(recs, o + Offsets.ButtonUseCode),
                    Text = Text(recs, o + Offsets.ButtonText, Math.Min(64, size - Offsets.ButtonText)),
                });
            }
            return list;
        }

        public void Dispose()
        {
            IntPtr h = _handle;
            _handle = IntPtr.Zero;
            if (h != IntPtr.Zero) Native.CloseHandle(h);
        }

        // --- odczyt pamięci ---

        /// <summary>Size bytes at address, or null when they cannot all be read.</summary>
        private byte[] ReadBytes(long address, int size)
        {
            IntPtr h = _handle;
            if (h == IntPtr.Zero || address == 0 || size <= 0) return null;
            var buf = new byte[size];
            if (!Native.ReadProcessMemory(h, new IntPtr(address), buf, new IntPtr(size), out IntPtr read) || read.ToInt64() != size)
                return null;
            return buf;
        }

        private bool ReadPtr(long address, out long value)
        {
            byte[] b = ReadBytes(address, 8);
            value = b == null ? 0 : BitConverter.ToInt64(b, 0);
            return b != null;
        }

        /// <summary>Bytes to read so every field fits (64 covers the longest in-place text).</summary>
        private static int Span(int min, params int[] offsets) { return Math.Max(min, offsets.Max() + 64); }

        // Pola poza buforem (np. zły offset z pliku) czytają się jako 0.
        private static int I32(byte[] b, int off) { return off >= 0 && off + 4 <= b.Length ? BitConverter.ToInt32(b, off) : 0; }
        private static uint U32(byte[] b, int off) { return (uint)I32(b, off); }
        private static long I64(byte[] b, int off) { return off >= 0 && off + 8 <= b.Length ? BitConverter.ToInt64(b, off) : 0; }

        /// <summary>Zero-terminated UTF-8 text kept in place, at most max bytes.</summary>
        private static string Text(byte[] b, int off, int max)
        {
            if (off < 0 || off >= b.Length || max <= 0) return "";
            int end = off, lim = Math.Min(b.Length, off + max);
            while (end < lim && b[end] != 0) end++;
            return Encoding.UTF8.GetString(b, off, end - off).Trim();
        }

        /// <summary>Swaps the attack and follow fields and toggles the ZamianaCelFollow=1 marker in the file.</summary>
        public static void SwapTargetFields(string offsetsFile)
        {
            int a = Offsets.StorageAttackId;
            Offsets.StorageAttackId = Offsets.StorageFollowId;
            Offsets.StorageFollowId = a;
            // Znacznik przełącza się: jest -> usuń, nie ma -> dopisz; ręczne linie zostają.
            List<string> lines = File.Exists(offsetsFile) ? new List<string>(File.ReadAllLines(offsetsFile)) : new List<string>();
            int removed = lines.RemoveAll(Offsets.IsSwapMarker);
            if (removed == 0) lines.Add(Offsets.SwapMarker);
            File.WriteAllLines(offsetsFile, lines);
        }
    }
}
