/*
 * Keeps every reading in one JSON list on disk. AddAsync reads the whole list, appends the new
 * reading, and writes it all again. It writes to a temporary file and then moves that over the
 * real one, so an interrupted write leaves the previous file in place.
 */
using System.Text.Json;

namespace Drarimex.Core.Proof;

/// <summary>
/// Keeps the readings taken on this PC in a single JSON file. To start again,
/// delete the file — it is plain JSON.
/// </summary>
public sealed class ProofStore(string file)
{
	/// <summary>Where a machine's readings are kept, per user.</summary>
	public static string DefaultFile =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Drarimex", "proof.json");

	/// <summary>The file the readings are kept in, as one JSON list.</summary>
	public string File { get; } = file;

	/// <summary>
	/// Every reading stored, oldest first. AddAsync asks with throwIfDamaged, so a damaged file is
	/// never written over with a shorter list.
	/// </summary>
	public async Task<IReadOnlyList<ProofReading>> ListAsync(CancellationToken ct = default, bool throwIfDamaged = false)
	{
		// No file yet means no readings.
		if (!System.IO.File.Exists(File)) return [];
		try
		{
			await using var stream = System.IO.File.OpenRead(File);
			var list = await JsonSerializer.DeserializeAsync<List<ProofReading>>(stream, Json, ct)
				?? [];
			// Sorting here means the order written in the file doesn't matter.
			return list.OrderBy(r => r.TakenAt).ToList();
		}
		catch (JsonException) when (!throwIfDamaged)
		{
			// A file that isn't valid JSON reads as having no readings.
			return [];
		}
	}

	static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	public async Task AddAsync(ProofReading reading, CancellationToken ct = default)
	{
		var all = (await ListAsync(ct, throwIfDamaged: true)).ToList();
		all.Add(reading);
		Directory.CreateDirectory(Path.GetDirectoryName(File)!);
		var tmp = File + ".tmp";
		await using (var stream = System.IO.File.Create(tmp))
			await JsonSerializer.SerializeAsync(stream, all, Json, ct);
		// The temporary file replaces the old list in one move.
		System.IO.File.Move(tmp, File, overwrite: true);
	}
}
