/*
 * Turns a Profile, and optionally the client's hotkey table and a character snapshot, into
 * readable warnings. The enabled rules first pass through Rule, which warns about a blank key and
 * otherwise records the key with its description in used. The later passes read only that list.
 * Hotkey checks run only when hk is non-null, and spell checks also need a valid snapshot.
 * Identical messages are merged at the end, and an empty list means nothing to report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriveVel
{
    /// <summary>
    /// Walidacja konfiguracji — łapie brak nicku i klawisz, którego klient nie ma, ZANIM wystartuje
    /// bot, zamiast po cichu gubić reakcję w trakcie walki. Wszystko czego potrzebuje już znamy.
    /// </summary>
    public static class ConfigCheck
    {
        /// <summary>
        /// Each entry is one enabled rule's key and its description, so the same key can appear
        /// several times.
        /// </summary>
        private sealed class Used { public string Key; public string Where; }

        public static List<string> Analyze(Profile p, ClientHotkeys hk, Snapshot me = null)
        {
            var warn = new List<string>();
            var used = new List<Used>();

            // Disabled rules add nothing. A blank key adds a warning and is not recorded, so later
            // passes never see empty keys from this path.
            void Rule(bool enabled, string key, string where)
            {
                if (!enabled) return;
                if (string.IsNullOrEmpty(key)) { warn.Add(where + " jest włączone, ale nie ma wybranego klawisza."); return; }
                used.Add(new Used { Key = key, Where = where });
            }

            // The description carries the threshold so that a warning points to a specific row.
            foreach (var h in p.Heal) Rule(h.Enabled, h.Key, "Leczenie (HP ≤ " + h.HpBelow + "%)");
            foreach (var f in p.Friends) Rule(f.Enabled, f.Key, "Leczenie przyjaciela " + (f.Name.Length > 0 ? f.Name : "(bez nicku)"));
            foreach (var x in p.Potions) Rule(x.Enabled, x.Key, "Mikstura " + x.Stat + " (≤ " + x.Below + "%)");
            foreach (var a in p.Attack) Rule(a.Enabled, a.Key, "Atak");
            foreach (var s in p.SupportInOrder()) Rule(s.Enabled, s.Key, "Wsparcie: " + s.Trigger);
            // Targeting is checked only when it is enabled, hence the constant true.
            if (p.Targeting.Enabled) Rule(true, p.Targeting.AttackNextKey, "Targeting");

            // zamiana amuletu/pierścienia: każdy klawisz z osobna, i opis zgodny z oknem ustawień
            foreach (var sw in new[] { (rule: p.AmuletSwap, what: "amuletu", alt: p.AmuletRule),
                                       (rule: p.RingSwap, what: "pierścienia", alt: p.RingRule) })
            {
                var r = sw.rule;
                // A missing or disabled swap rule produces no warnings at all.
                if (r == null || !r.Enabled) continue;
                Rule(true, r.LowKey, "Zamiana " + sw.what + " (niskie HP)");
                // The high key is optional, so it skips Rule. A blank high key is neither warned
                // about nor recorded.
                if (!string.IsNullOrEmpty(r.HighKey)) used.Add(new Used { Key = r.HighKey, Where = "Zamiana " + sw.what + " (wysokie HP)" });

                // klawisz Equip trzeba też zbindować na pasku akcji jako „Equip”
                if (hk != null)
                    foreach (var key in new[] { r.LowKey, r.HighKey }.Where(k => !string.IsNullOrEmpty(k)))
                        if (hk.EquipItem(key, p.ChatMode == "on" || (p.ChatMode == "auto" && hk.ChatModeOn)) == 0)
                            warn.Add("Zamiana " + sw.what + ": klawisz " + key + " nie zakłada przedmiotu — na pasku akcji ustaw przedmiot z akcją „Equip”.");

                // histereza MUSI być: powrót niżej niż zejście, inaczej będzie przeskakiwać co sekundę
                if (r.HighAbove <= r.LowBelow && !string.IsNullOrEmpty(r.HighKey))
                    warn.Add("Zamiana " + sw.what + ": próg powrotu (" + r.HighAbove + "%) musi być wyższy niż próg niskiego HP (" + r.LowBelow + "%).");

                // The swap and the equip-on-empty-slot rule for the same slot conflict only when
                // both are enabled.
                if (sw.alt != null && sw.alt.Enabled)
                    warn.Add("Włączona jest i zamiana " + sw.what + ", i karta zakładania przy pustym slocie — zostaw jedno, bo będą sobie przeszkadzać.");
            }

            // akcji typu „SelectUseTarget” (wybór celu kursorem) bot nie naciśnie. Ostrzeż,
            // inaczej nie będzie widać dlaczego.
            if (hk != null)
                foreach (var u in used.Where(u => !string.IsNullOrEmpty(u.Key))
                                      .GroupBy(u => u.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                {
                    // ChatMode "on" forces the chat-on bindings and "auto" follows the client's
                    // current state. Any other value uses the chat-off bindings. Keys are
                    // deduplicated case-insensitively, keeping the first description.
                    var action = hk.Resolve(u.Key, p.ChatMode == "on" || (p.ChatMode == "auto" && hk.ChatModeOn));
                    // An unresolved key gives null here and is reported by the missing-key pass
                    // instead.
                    if (action != null && action.UseType == "SelectUseTarget")
                        warn.Add(u.Where + ": pod klawiszem " + u.Key + " jest " + action.What + " — w kliencie (prawy klik na pasku akcji) ustaw „Use on target” albo „Use on yourself”, inaczej bot tego nie naciśnie.");
                }

            // ten sam klawisz w dwóch rolach — prawie na pewno pomyłka
            foreach (var g in used.GroupBy(u => u.Key, StringComparer.OrdinalIgnoreCase).Where(g => g.Select(u => u.Where).Distinct().Count() > 1))
                warn.Add("Klawisz " + g.Key + " jest w kilku regułach naraz: " + string.Join(", ", g.Select(u => u.Where).Distinct()) + ".");

            // próg 100% jest spełniony zawsze, więc reguła odpali cały czas
            if (p.Heal.Any(r => r.Enabled && r.HpBelow >= 100))
                warn.Add("Leczenie z progiem HP ≤ 100% będzie leczyć bez przerwy — ustaw np. 70–90%.");
            // Any threshold of 100 or more is always met, just as for healing.
            if (p.Potions.Any(r => r.Enabled && r.Below >= 100))
                warn.Add("Mikstura z progiem ≤ 100% będzie pita bez przerwy — ustaw niższy próg.");
            // An empty name leaves nothing to match the friend against.
            if (p.Friends.Any(r => r.Enabled && r.Name.Length == 0))
                warn.Add("Leczenie przyjaciela bez nicku — wpisz nick gracza.");

            // klawisz nie istnieje w kliencie (literówka w „Skrótach”, np. NUMPAD5)
            if (hk != null)
                foreach (var u in used.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                {
                    // The second argument selects the chat-off (false) or chat-on (true) bindings.
                    var exists = hk.Find(u.Key, false) != null;
                    var hasChat = hk.Find(u.Key, true) != null;
                    // For example, a key bound only in the chat-off set while the client has chat
                    // on gives exists true and hasChat false, so the second branch applies.
                    if (!exists && !hasChat)
                        warn.Add("Klawisza " + u.Key + " (" + u.Where + ") nie ma w skrótach klienta — bot naciśnie go na próżno.");
                    else if (hk.ChatModeOn && !hasChat)
                        warn.Add("Klawisz " + u.Key + " (" + u.Where + ") działa tylko przy WYŁĄCZONYM czacie, a klient ma teraz czat włączony.");
                    else if (!hk.ChatModeOn && !exists)
                        warn.Add("Klawisz " + u.Key + " (" + u.Where + ") działa tylko przy WŁĄCZONYM czacie, a klient ma teraz czat wyłączony.");
                }

            // czar, którego postać w ogóle nie może rzucić (za niski poziom / mało many / inna profesja) — bot
            // będzie go wciskać w pustkę w środku walki.
            if (hk != null && me != null && me.Valid)
                foreach (var u in used.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                {
                    // The binding for the current chat mode is preferred, with the other mode as a
                    // fallback.
                    var action = hk.Find(u.Key, hk.ChatModeOn) ?? hk.Find(u.Key, !hk.ChatModeOn);
                    // Spell matches the exact words or the longest known words followed by a
                    // space. It returns null for actions that are not spells.
                    var spell = action == null ? null : GameData.Spell(action.SpellWords);
                    if (spell == null) continue;
                    // For example, a spell with Level 50 and a character at level 30 produces this
                    // warning.
                    if (spell.Level > me.Level)
                        warn.Add("Czar „" + action.SpellWords + "” (" + u.Where + ") wymaga poziomu " + spell.Level + ", a postać ma " + me.Level + ".");
                    // A MaxMana of 0 is treated as unknown, and the check is skipped.
                    if (me.MaxMana > 0 && spell.Mana > me.MaxMana)
                        warn.Add("Czar „" + action.SpellWords + "” (" + u.Where + ") kosztuje " + spell.Mana + " many, a postać ma maks. " + me.MaxMana + ".");
                    // An empty Voc means no restriction. VocationName is compared as-is against
                    // the lowercase family names produced by BaseVoc.
                    if (me.VocationName.Length > 0 && spell.Voc.Length > 0 && !spell.Voc.Contains(me.VocationName))
                        warn.Add("Czar „" + action.SpellWords + "” (" + u.Where + ") jest dla: " + string.Join(", ", spell.Voc) + " — Twoja postać (" + me.VocationName + ") go nie rzuci.");
                }

            // Distinct merges identical texts, for example two enabled heal rules with the same
            // threshold and no key.
            return warn.Distinct().ToList();
        }
    }
}
