/*
 * Keeps, per game id, the hardware signature a settings profile was last applied for, and reads
 * and writes that record as indented JSON. A caller asks ShouldMatch before applying a plan, then
 * passes the state returned by With to Save. With builds a new dictionary, so the state it was
 * called on keeps its old entries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Drarimex.Core.Games
{
    /// <summary>
    /// Whether a game's profile is applied by itself, and a record of which hardware each profile
    /// was last applied for, so it is not applied a second time.
    ///
    /// A profile is applied once per (game, hardware), matched by the hardware signature: tier,
    /// target fps, and whether the processor or the memory is weak.
    /// </summary>
    public sealed record GameAutoState
    {
        public bool Enabled { get; init; } = true;

        /// <summary>
        /// Keys are game ids and values are GamingPower.Signature strings; the default comparer
        /// makes game ids case-sensitive.
        /// </summary>
        public Dictionary<string, string> Matched { get; init; } = new Dictionary<string, string>();

        public bool ShouldMatch(string gameId, GamingPower pc, GamePlan plan)
        {
            // For a game never seen, GetValueOrDefault gives null, which never equals a signature,
            // so it matches whenever auto-apply is on and the plan changes something.
            return Enabled && plan.HasChanges && Matched.GetValueOrDefault(gameId) != pc.Signature;
        }

        public GameAutoState With(string gameId, GamingPower pc)
        {
            // The with-expression copies the record; the indexer adds the game or overwrites its
            // previous signature.
            return this with
            {
                Matched = new Dictionary<string, string>(Matched) { [gameId] = pc.Signature }
            };
        }
    }

    public sealed class GameAutoStore
    {
        private string path;

        public GameAutoStore(string file)
        {
            path = file;
        }

        public static string DefaultFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarimex", "game-settings.json");
            }
        }

        public GameAutoState Load()
        {
            try
            {
                // A missing file, or JSON holding null, yields a fresh state; properties absent
                // from the JSON keep their initializers, so Enabled stays true.
                return File.Exists(path) ? JsonSerializer.Deserialize<GameAutoState>(File.ReadAllText(path), Json) ?? new GameAutoState() : new GameAutoState();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                // A corrupt or unreadable file resets to defaults, so every game matches again;
                // other exception types, such as UnauthorizedAccessException, still propagate.
                return new GameAutoState();
            }
        }

        public void Save(GameAutoState s)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string tmp = path + ".tmp";
            // Writing to a temporary file and then moving it over the target means a reader sees
            // either the old file or the complete new one, never half a write.
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
            File.Move(tmp, path, overwrite: true);
        }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
        };
    }
}
