// Stand-in for the GVM library (not to be had): it assembles and runs MAPL programs itself, with only the members TextVM calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GVM.Instructions;
using GVM.StateModule;

namespace GVM {

	public interface ESManager {
		int ReadInt();
		byte ReadByte();
		float ReadReal();
		void WriteInt(int value);
		void WriteByte(int value);
		void WriteReal(float value);
		void Reset();
	}

	// Symbolic information module: the stand-in has none, so MemorySize stays 0.
	public class SymbolicInfo {
		public int MemorySize;
	}

	public class Program {
		public SymbolicInfo SymbolicInfo = new SymbolicInfo();
		public List<Instruction> Code = new List<Instruction>();
	}

	public class VMException : Exception {
		public VMException(string info) : base(info) { }
		public string Info { get { return Message; } }
	}

	public class VirtualMachine {
		Program program;
		ESManager es;
		byte[] mem;
		char[] types;      // Type that last wrote each byte ('b', 'i', 'f'), 0 if never written
		int sp, bp, ip;
		public bool Finished, Error;
		public State State = new State();
		public StateChange Current; // What the next Step runs, and the incidences it finds

		public VirtualMachine(Program program, int memSize, ESManager es) {
			this.program = program;
			this.es = es;
			mem = new byte[memSize];
			types = new char[memSize];
			sp = bp = memSize;
			es.Reset();
			Next();
		}

		void Next() {
			Finished = Error || ip >= program.Code.Count;
			Current = Finished ? null : new StateChange { Instruction = program.Code[ip] };
		}

		public void Step() {
			Instruction ins = Current.Instruction;
			ip++;
			try {
				Execute(ins);
			}
			catch (VMException exception) {
				State.Exception = exception;
				Error = true;
			}
			Next();
		}

		void Execute(Instruction ins) {
			char t = ins.Type;
			int target = (int)ins.Args[0];
			double a, b;
			switch (ins.Op) {
				case "push":
				case "pusha": Push(t, ins.Bp ? bp : ins.Args[0]); break;
				case "load": Push(t, Read(t, (int)Pop('i'))); break;
				case "store": a = Pop(t); Write(t, (int)Pop('i'), a); break;
				case "pop": Pop(t); break;
				case "dup": a = Pop(t); Push(t, a); Push(t, a); break;
				case "in": Push(t, t == 'b' ? es.ReadByte() : t == 'i' ? es.ReadInt() : es.ReadReal()); break;
				case "out":
					a = Pop(t);
					if (t == 'b') es.WriteByte((int)a);
					else if (t == 'i') es.WriteInt((int)a);
					else es.WriteReal((float)a);
					break;
				case "b2i": Push('i', Pop('b')); break;
				case "i2b": Push('b', Pop('i')); break;
				case "i2f": Push('f', Pop('i')); break;
				case "f2i": Push('i', Math.Truncate(Pop('f'))); break;
				case "not": Push('i', Pop('i') == 0 ? 1 : 0); break;
				case "jmp": ip = target; break;
				case "jz": if (Pop('i') == 0) ip = target; break;
				case "jnz": if (Pop('i') != 0) ip = target; break;
				case "call": Push('i', ip); Push('i', bp); bp = sp; ip = target; break;
				case "enter": sp -= target; Check(sp, 0); break;
				case "halt": ip = program.Code.Count; break;
				case "nop": break;
				case "ret":
					int top = sp;
					sp += target + (int)ins.Args[1];
					bp = (int)Pop('i');
					ip = (int)Pop('i');
					sp += (int)ins.Args[2] - target;
					Check(sp, target);
					Array.Copy(mem, top, mem, sp, target);
					Array.Copy(types, top, types, sp, target);
					if (ip < 0 || ip > program.Code.Count)
						throw new VMException("Retorno a una dirección fuera del programa: " + ip);
					break;
				default: // Arithmetic, comparisons and logical operators
					b = Pop(t);
					a = Pop(t);
					double r = 0;
					switch (ins.Op) {
						case "add": r = a + b; break;
						case "sub": r = a - b; break;
						case "mul": r = a * b; break;
						case "div":
						case "mod":
							if (b == 0)
								throw new VMException("División por cero");
							r = ins.Op == "mod" ? a % b : t == 'i' ? Math.Truncate(a / b) : a / b;
							break;
						case "gt": r = a > b ? 1 : 0; break;
						case "lt": r = a < b ? 1 : 0; break;
						case "ge": r = a >= b ? 1 : 0; break;
						case "le": r = a <= b ? 1 : 0; break;
						case "eq": r = a == b ? 1 : 0; break;
						case "ne": r = a != b ? 1 : 0; break;
						case "and": r = a != 0 && b != 0 ? 1 : 0; break;
						case "or": r = a != 0 || b != 0 ? 1 : 0; break;
					}
					Push(ins.Op.Length == 3 ? t : 'i', r); // add, sub, mul, div and mod keep the type; the rest push an int
					break;
			}
		}

		static int Size(char t) {
			return t == 'b' ? 1 : t == 'i' ? 2 : 4;
		}

		static string Name(char t) {
			return t == 'b' ? "byte" : t == 'i' ? "int" : "real";
		}

		void Check(int address, int size) {
			if (address < 0 || address + size > mem.Length)
				throw new VMException("Acceso a memoria fuera de rango: dirección " + address);
		}

		double Read(char t, int address) {
			Check(address, Size(t));
			for (int i = address; i < address + Size(t); i++)
				if (types[i] != t) {
					Current.Incidence.Incidences.Add(types[i] == 0 ? "Lectura de memoria no inicializada en la dirección " + i
						: "Lectura como " + Name(t) + " de la dirección " + i + ", escrita como " + Name(types[i]));
					break;
				}
			return t == 'b' ? mem[address] : t == 'i' ? BitConverter.ToInt16(mem, address) : BitConverter.ToSingle(mem, address);
		}

		void Write(char t, int address, double value) {
			Check(address, Size(t));
			byte[] bytes = t == 'b' ? new byte[] { (byte)(int)value } : t == 'i' ? BitConverter.GetBytes((short)(int)value) : BitConverter.GetBytes((float)value);
			bytes.CopyTo(mem, address);
			for (int i = 0; i < bytes.Length; i++)
				types[address + i] = t;
		}

		double Pop(char t) {
			double value = Read(t, sp);
			sp += Size(t);
			return value;
		}

		void Push(char t, double value) {
			sp -= Size(t);
			Write(t, sp, value);
		}
	}
}

namespace GVM.StateModule {

	public class State {
		public VMException Exception;
	}

	public class Incidence {
		public List<string> Incidences = new List<string>();
	}

	public class StateChange {
		public Instruction Instruction;
		public Incidence Incidence = new Incidence();
		public int IncidencesCount { get { return Incidence.Incidences.Count; } }
	}
}

namespace GVM.Instructions {

	public class Instruction {
		public int FileLine;
		internal string Text, Op, Label;
		internal char Type = 'i';
		internal bool Bp;
		internal double[] Args = new double[3];

		/// <summary>
		/// The instruction as written, without its comment.
		/// </summary>
		public override string ToString() {
			return Text;
		}
	}
}

namespace GVM.Compiler {

	public interface MessagesHandler {
		void AddMessage(string code, int line, string info);
		int Count { get; }
	}

	public class Analyzer {
		// Each mnemonic, the type suffixes it takes ('-' none) and its operands: c a number, l a label.
		static readonly Dictionary<string, string[]> ops = new Dictionary<string, string[]>();
		MessagesHandler errors, warnings;

		static Analyzer() {
			foreach (string entry in ("push bif c,pusha - c,load bif,store bif,pop bif,dup bif,in bif,out bif,add if,sub if,mul if,div if,"
					+ "gt if,lt if,ge if,le if,eq if,ne if,mod i,and i,or i,not i,b2i -,i2b -,i2f -,f2i -,jmp - l,jz - l,jnz - l,"
					+ "call - l,enter - c,ret - ccc,halt -,nop -").Split(','))
				ops[entry.Split(' ')[0]] = entry.Split(' ');
		}

		public Analyzer(MessagesHandler errors, MessagesHandler warnings) {
			this.errors = errors;
			this.warnings = warnings;
		}

		/// <summary>
		/// Assembles the program read. Returns true when there were no errors.
		/// </summary>
		public bool Analize(TextReader reader, out Program program) {
			program = new Program();
			Dictionary<string, int> labels = new Dictionary<string, int>();
			string line;
			int number = 0;
			while ((line = reader.ReadLine()) != null) {
				number++;
				string text = line.Split('\'')[0].Trim();
				if (text.Length == 0 || text[0] == '#')
					continue;
				string[] parts = text.Split(new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 1 && text.EndsWith(":"))
					labels[text.TrimEnd(':').ToLower()] = program.Code.Count;
				else
					program.Code.Add(Parse(parts, number, text));
			}
			int address;
			foreach (Instruction ins in program.Code)
				if (ins.Label == null)
					continue;
				else if (labels.TryGetValue(ins.Label, out address))
					ins.Args[0] = address;
				else
					errors.AddMessage("E", ins.FileLine, "Etiqueta no definida: " + ins.Label);
			return errors.Count == 0;
		}

		Instruction Parse(string[] parts, int number, string text) {
			Instruction ins = new Instruction { FileLine = number, Text = text, Op = parts[0].ToLower() };
			string[] entry;
			if (!ops.TryGetValue(ins.Op, out entry)) { // Mnemonic with a type suffix
				ins.Type = ins.Op[ins.Op.Length - 1];
				ins.Op = ins.Op.Substring(0, ins.Op.Length - 1);
				if (!ops.TryGetValue(ins.Op, out entry) || entry[1].IndexOf(ins.Type) < 0) {
					errors.AddMessage("E", number, "Instrucción desconocida: " + parts[0]);
					return ins;
				}
			}
			string kinds = entry.Length > 2 ? entry[2] : "";
			if (parts.Length - 1 != kinds.Length && !(ins.Op == "ret" && parts.Length == 1)) {
				errors.AddMessage("E", number, "Número de operandos incorrecto");
				return ins;
			}
			for (int i = 1; i < parts.Length; i++) {
				string operand = parts[i];
				double value;
				if (kinds[i - 1] == 'l')
					ins.Label = operand.ToLower();
				else if (ins.Op.StartsWith("push") && operand.ToLower() == "bp")
					ins.Bp = true;
				else if (!double.TryParse(operand, ins.Type == 'f' ? NumberStyles.Float : NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
					errors.AddMessage("E", number, "Operando no válido: " + operand);
				else {
					ins.Args[i - 1] = value;
					if (ins.Op == "push" && ins.Type != 'f' && (ins.Type == 'b' ? (byte)value : (short)value) != value)
						warnings.AddMessage("W", number, "Constante fuera de rango para el tipo: " + operand);
				}
			}
			return ins;
		}
	}
}
