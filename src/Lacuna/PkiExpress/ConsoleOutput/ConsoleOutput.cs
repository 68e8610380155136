using System.Collections.Generic;
using System.Linq;

namespace Lacuna.PkiExpress.ConsoleOutput {

	interface IConsoleResult {
		IEnumerable<ConsoleOutputSection> GetConsoleOutput();
	}

	/// <summary>
	/// A run of lines as the program prints them: plain text or a table already aligned.
	/// </summary>
	class ConsoleOutputSection {
		public List<string> Lines { get; } = new List<string>();
	}

	/// <summary>
	/// Rows of a name and a value, printed with the values lined up.
	/// </summary>
	class ConsoleOutputTable {

		private readonly List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();

		public void AddRow(string name, object value) {
			this.rows.Add(new KeyValuePair<string, string>(name, value?.ToString() ?? string.Empty));
		}

		public IEnumerable<string> GetLines() {
			var pad = this.rows.Select(r => r.Key.Length).DefaultIfEmpty(0).Max();
			return this.rows.Select(r => r.Key.PadRight(pad) + " : " + r.Value);
		}
	}

	class ConsoleOutputBuilder {

		private readonly List<ConsoleOutputSection> sections = new List<ConsoleOutputSection>();

		private ConsoleOutputSection last => this.sections.Count > 0 ? this.sections[this.sections.Count - 1] : null;

		public void AppendLine() {
			this.AppendLine(string.Empty);
		}

		public void AppendLine(string s) {
			if (this.last == null) {
				this.sections.Add(new ConsoleOutputSection());
			}
			this.last.Lines.Add(s);
		}

		public void AppendTable(ConsoleOutputTable table) {
			var section = new ConsoleOutputSection();
			section.Lines.AddRange(table.GetLines());
			this.sections.Add(section);
		}

		public IEnumerable<ConsoleOutputSection> GetOutput() {
			return this.sections;
		}
	}
}
