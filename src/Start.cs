using System;
using GVM;
using GVM.Compiler;
using GVM.Instructions;
using GVM.StateModule;
using System.Globalization;
using System.IO;
using System.Text;

namespace TextVM {

	class Start {
		static void Main(string[] args) {
			if (args.Length != 1) {
				Console.WriteLine("TextVM (Text Virtual Machine). Versión 1.4.2");
				Console.WriteLine("Máquina Virtual en modo texto de la Máquina Abstracta MAPL.");
				Console.WriteLine("Creada por Juan Pérez Gómez (autor@correo.example)");
				Console.WriteLine("Escuela de Ingeniería informática. Centro Ejemplo");
				Console.WriteLine();
				Console.WriteLine("*** Error: se requiere como parámetro el nombre del fichero donde está el programa a ejecutar.");
				Console.WriteLine();
				Console.WriteLine("Sintaxis: ");
				Console.WriteLine("  TextVm <fichero.txt>");
				Console.WriteLine();
				return;
			}
			string fileName = args[0];
			VirtualMachine vm = null;
			try {
				StreamReader reader = new StreamReader(fileName, Encoding.Default);
				vm = CreateVM(reader);
				reader.Close();
			}
			catch (Exception exception) {
				Console.WriteLine("No se ha podido abrir el fichero: " + exception.Message);
			}
			// vm stays null when the file could not be read or compilation failed; both cases have
			// already printed their message.
			if (vm == null)
				return;
			Run(vm);
		}

		private static void Run(VirtualMachine vm) {
			StateChange lastChange = null;
			while (!vm.Finished) {
				// Taken before Step so that the incidences and the error report refer to the
				// instruction just executed, not the one the VM moves to next.
				lastChange = vm.Current;
				vm.Step();
				if (lastChange.IncidencesCount > 0) {
					Console.WriteLine("\n- Incidencia en línea " + lastChange.Instruction.FileLine + ": " + lastChange.Instruction.ToString());
					foreach (string str in lastChange.Incidence.Incidences)
						Console.WriteLine("\t" + str);
				}
			}
			// The exception is reported at the instruction that was executing when the VM stopped.
			if (vm.Error)
				Console.WriteLine("\nExcepción en linea " + lastChange.Instruction.FileLine + ": " + lastChange.Instruction.ToString() + ". " + vm.State.Exception.Info + "]");
		}

		private static VirtualMachine CreateVM(TextReader reader) {
			MessagesHandler errorHandler = new ConsoleMsgHandler("Error");
			MessagesHandler warningHandler = new ConsoleMsgHandler("Warning");
			Program program;

			Analyzer analyzer = new Analyzer(errorHandler, warningHandler);
			if (!analyzer.Analize(reader, out program)) {
				Console.WriteLine("Interpretación no iniciada debido a los errores de compilación.\n");
				return null;
			}
			int memSize = program.SymbolicInfo.MemorySize; // Program module that tells with how many memory cells the program must be run.
			if (memSize == 0) // Used for VM's that not support this module (indicated by default value 0). Uses a default value.
				memSize = 1024;
			return new VirtualMachine(program, memSize, new ConsoleESManager());
		}
	}

	class ConsoleMsgHandler : MessagesHandler {
		int count;               // Contador de mensajes
		string prefix;           // Prefijo introducido por cada mensaje ("Error" o "Warning").

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="prefix">Prefijo para cada mensaje ("Error" o "Aviso" por ejemplo)</param>
		public ConsoleMsgHandler(string prefix) {
			this.prefix = prefix;
		}

		/// <summary>
		/// Añade un mensaje.
		/// </summary>
		/// <param name="code">Código del mensaje</param>
		/// <param name="line">Linea del fichero donde se ha producido el error</param>
		/// <param name="info">Información del mensaje</param>
		public void AddMessage(string code, int line, string info) {
			Console.WriteLine(prefix + ". linea " + line + ": " + info);
			// Count goes up once per printed message.
			count++;
		}

		/// <summary>
		/// Dice cuantos mensajes se han añadido
		/// </summary>
		public int Count {
			get {
				return this.count;
			}
		}

	}

	class ConsoleESManager : ESManager {

		string lastLine;   // Last line read from keyboard when used ReadByte

		/// <summary>
		/// Used by 'ReadInt' and 'ReadReal' to ask for a new line. Puts lastLine to null so that a pending line of 'ReadByte' is discarded.
		/// </summary>
		private string NewLine() {
			lastLine = null;
			return Console.ReadLine();
		}

		/// <summary>
		/// Reads an integer from the keyboard. The whole line must hold the integer; asks again while it is not valid.
		/// </summary>
		/// <returns>An integer read from the keyboard.</returns>
		public int ReadInt() {
			bool again = true;
			int res = 0;
			while (again) {
				Console.Write("\r\n[in] Escriba un entero: ");
				try {
					// Parsed as Int16, so only -32768..32767 is accepted. For example, "40000"
					// raises OverflowException and the prompt is repeated.
					res = Int16.Parse(NewLine());
					again = false;
				}
				catch (FormatException) { Console.WriteLine("Formato no válido para un entero. Vuelva a intentarlo."); }
				catch (OverflowException) { Console.WriteLine("Valor demasiado grande para un entero. Vuelva a intentarlo."); }
			}
			return res;
		}

		/// <summary>
		/// Reads a byte read from the keyboard.
		/// </summary>
		/// <returns>A byte read from the keyboard.</returns>
		public byte ReadByte() {
			// A new line is read only once the previous one has been fully consumed. For example,
			// "ab" yields 'a', 'b' and then '\n' over three calls, and the fourth call prompts
			// again.
			if (lastLine == null) {
				Console.Write("\r\n[inb] Escriba una cadena de caracteres: ");
				// End of input (null) is treated as an empty line, so this call returns '\n'.
				lastLine = Console.ReadLine() ?? "";
			}
			byte res = 0;
			if (lastLine.Length == 0) { // No more characters, simulate the ENTER with LF.
				res = (byte)'\n';
				lastLine = null;
			}
			else { // If there is any character in lastLine, return it and remove it from lastLine.
				res = (byte)lastLine[0];
				lastLine = lastLine.Substring(1);
			}

			return res;
		}

		/// <summary>
		/// Reads a float from the keyboard. The whole line must hold the real; asks again while it is not valid.
		/// </summary>
		/// <returns>A real read from the keyboard.</returns>
		public float ReadReal() {
			bool again = true;
			float res = 0;
			while (again) {
				Console.Write("\r\n[inf] Escriba un real: ");
				try {
					// Commas are turned into points so that both "3,5" and "3.5" give 3.5 under
					// the invariant culture.
					res = float.Parse(NewLine().Replace(',', '.'), CultureInfo.InvariantCulture);
					again = false;
				}
				catch (FormatException) { Console.WriteLine("Formato no válido para un real. Vuelva a intentarlo."); }
				catch (OverflowException) { Console.WriteLine("Valor demasiado grande para un real. Vuelva a intentarlo."); }
			}
			return res;
		}

		/// <summary>
		/// Prints an integer on the screen.
		/// </summary>
		/// <param name="value">Integer to be printed.</param>
		public void WriteInt(int value) {
			Console.Write(value);
		}

		public void WriteByte(int value) {
			// The value is written as a character, not as a number, so 65 prints "A".
			Console.Write((char)value);
		}

		/// <summary>
		/// Prints a real on the screen.
		/// </summary>
		/// <param name="value">Real to be printed.</param>
		public void WriteReal(float value) {
			Console.Write(value);
		}

		/// <summary>
		/// Discards any pending line of keyboard input.
		/// </summary>
		public void Reset() {
			lastLine = null;
		}
	}
}
