/*
 * Plays interface sounds by resref. Loaded streams are cached per content instance, and a pool of
 * at most four AudioStreamPlayers on the Interface bus, attached to the scene root, is reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.Classic;

public static class ClassicSounds
{
    public const string Button = "gui_button";
    public const string Check = "gui_check";
    private static readonly List<AudioStreamPlayer> Players = [];
    private static readonly Dictionary<string, AudioStream> Streams
        = new(StringComparer.OrdinalIgnoreCase);
    private static ClientContent _content;

    public static void Play(ClassicAssets assets, string resref)
    {
        if (string.IsNullOrEmpty(resref) || Engine.GetMainLoop() is not SceneTree tree)
            return;
        if (_content != assets.Content)
        {
            // A different content object invalidates every cached stream.
            Streams.Clear(); _content = assets.Content;
        }
        if (!Streams.TryGetValue(resref, out var stream))
            Streams[resref] = stream = assets.Content.Audio.Get(resref);
        if (stream == null) return;
        Players.RemoveAll(p => !GodotObject.IsInstanceValid(p));
        var player = Players.FirstOrDefault(p => !p.Playing);
        if (player == null)
        {
            // When all four players are busy, the first one is taken over, cutting off its sound.
            if (Players.Count >= 4) player = Players[0];
            else
            {
                player = new AudioStreamPlayer { Name = "ClassicSound", Bus = "Interface" };
                // AddChild is deferred, so a new player is not yet in the tree and starts through
                // its Ready event below.
                tree.Root.CallDeferred(Node.MethodName.AddChild, player); Players.Add(player);
            }
        }
        player.Stream = stream;
        if (player.IsInsideTree())
            player.Play();
        else
            player.Ready += () => player.Play();
    }
}
