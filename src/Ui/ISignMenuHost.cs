/*
 * Defines the callbacks the sign menu uses to reach the mod. The menu translates text through it,
 * reads font names and the letter cap, and previews or saves a volume's note by name and
 * SignStyle. It can also store or load a preferred style, and it closes the menu with a reason.
 */
using System.Collections.Generic;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Ui {
	/// <summary>The sign menu's link back into the mod: translation, font names, and
	/// Preview / Save / Close of a volume's note.</summary>
	public interface ISignMenuHost {
		/// <summary>
		/// Returns text for a key, with extra string args passed through.
		/// </summary>
		string T(string key, params string[] args);

		/// <summary>Font family names offered by the menu.</summary>
		IList<string> Fonts { get; }

		/// <summary>Letter cap per rendered line.</summary>
		int MaxLetters { get; }

		/// <summary>Show one volume's note from (name, style) without saving it.</summary>
		void Preview(string name, SignStyle style);

		/// <summary>Write one volume's note from (name, style).</summary>
		void Save(string name, SignStyle style);

		/// <summary>Close the menu, giving the reason.</summary>
		void Close(string why);

		/// <summary>Persist the style as the preferred one; returns how many notes took it.</summary>
		int SavePreferred(SignStyle style);

		/// <summary>Load the persisted preferred style.</summary>
		SignStyle LoadPreferred();
	}
}
