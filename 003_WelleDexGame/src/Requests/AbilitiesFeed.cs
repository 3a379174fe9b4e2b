using System.Text.Json;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Requests;


/// <summary>
/// Server push for the ability bar and spellbook: a subscribed PC's client expects a
/// fresh snapshot whenever its abilities or known spells change without it asking.
/// <para>
/// The first request of each kind subscribes. Each subscribed PC is re-described about
/// once a second (sooner after <see cref="Soon"/>), and nothing runs while nothing is
/// subscribed. Digest-compared with the last body sent, so steady state costs nothing.
/// </para>
/// </summary>
public sealed class AbilitiesFeed : IWorldSystem
{
    private const float Interval = 1f;
    private readonly World _world;
    private float _timer;
    /// <summary>
    /// Keys are the subscribed PCs; values are the last abilities body pushed to each.
    /// </summary>
    private readonly Dictionary<uint, string> _sent = [];
    /// <summary>
    /// Spellbook baseline per PC. A push happens only against an existing baseline, so a PC added
    /// by Subscribe alone gets its first spellbook body recorded, not sent.
    /// </summary>
    private readonly Dictionary<uint, string> _spells = [];

    public AbilitiesFeed(World world)
    {
        _world = world;
    }

    public int Order => 101;

    /// <summary>The screen opened: track this PC so later changes are pushed.</summary>
    public void Subscribe(Creature pc) => _sent.TryAdd(pc.Id, "");

    /// <summary>An answer the caller just produced now; later changes come from the tick.</summary>
    public void Sent(Creature pc, object data) => _sent[pc.Id] = JsonSerializer.Serialize(data);

    /// <summary>As Sent for the spellbook, and subscribe too.</summary>
    public void SpellbookSent(Creature pc, object book)
    {
        Subscribe(pc);
        _spells[pc.Id] = JsonSerializer.Serialize(book);
    }

    /// <summary>Something changed outside the tick's knowledge (a casting, a rest); look again soon.</summary>
    public void Soon(Creature pc)
    {
        // Only subscribed PCs shorten the wait, to at most 0.3 s; a timer already shorter is kept.
        if (_sent.ContainsKey(pc.Id)) _timer = Math.Min(_timer, 0.3f);
    }

    public void Step(float dt)
    {
        _timer -= dt;
        // While nothing is subscribed the timer keeps running down, so a first subscription is
        // described on the next step.
        if (_timer > 0 || _sent.Count == 0) return;
        _timer = Interval;
        // The timer was reset first, so a missing output skips a whole interval instead of
        // retrying every step.
        if (_world.Output == null) return;

        // Snapshot, because entries are removed and rewritten inside the loop.
        foreach (var id in _sent.Keys.ToList())
        {
            var pc = _world.Get<Creature>(id);
            if (pc is not { IsPC: true } || pc.IsDestroyed) { _sent.Remove(id); _spells.Remove(id); continue; }

            var data = AbilityRequests.Describe(_world, pc, null);
            var body = JsonSerializer.Serialize(data);
            if (_sent[id] != body)
            {
                _sent[id] = body;
                _world.Output.Notify("abilities", pc, data, pc);
            }

            var book = SpellbookRequests.Describe(_world, pc);
            var spells = JsonSerializer.Serialize(book);
            if (_spells.TryGetValue(id, out var last) && last != spells)
                _world.Output.Notify("spellbook", pc, book, pc);
            _spells[id] = spells;
        }
    }
}
