/*
 * Gives a router's display name and its admin page address. When the model already begins with the
 * maker's first word, the name is the model alone; otherwise maker and model are joined.
 */
namespace Drarimex.Core.Network;

/// <summary>
/// The router a connection goes through, as its manufacturer reports it.
/// </summary>
public sealed record RouterInfo(string Address, string Maker, string Model)
{
	/// <summary>
	/// The name to use for it in sentences. We prefer the model, because most
	/// manufacturers' models already start with their own name ("ASUS RT-AX86U"),
	/// and build one from maker and model when the model doesn't.
	/// </summary>
	public string Name
	{
		get
		{
			var maker = Maker?.Trim() ?? "";
			var model = Model?.Trim() ?? "";
			// Only the maker's first word is matched, ignoring case, so a two-word maker still
			// matches a model that starts with its short name.
			if (model.Length > 0 && maker.Length > 0
				&& model.StartsWith(maker.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
				return model;
			var combined = (maker + " " + model).Trim();
			// When maker and model are both empty or null, the name is "Your router".
			return combined.Length > 0 ? combined : "Your router";
		}
	}

	/// <summary>Where a person gets at their router's settings.</summary>
	public string AdminUrl => $"http://{Address}/";
}
