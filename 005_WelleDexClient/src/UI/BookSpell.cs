/*
 * Immutable record for one spell book entry with its ready and total counts.
 */
namespace WelleDex.Client.UI;
public sealed record BookSpell(int Spell,int Class,int Level,int Meta,int Ready,int Total);
