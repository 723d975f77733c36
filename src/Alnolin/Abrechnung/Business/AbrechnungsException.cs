/*
 * Exception for billing errors that carries an IstFachlich flag and an optional ANr value. The
 * static Fachlich factories and VertragNotFoundException set IstFachlich to true. The public
 * constructors leave it false.
 */
using System;

namespace Alnolin.Abrechnung.Business
{
	[Serializable]
	public class AbrechnungsException : Exception
	{
		public bool IstFachlich { get; }

		public static AbrechnungsException Fachlich(string Message)
		{
			return new AbrechnungsException(Message, true);
		}

		public static AbrechnungsException Fachlich(string Message, Exception InnerException)
		{
			return new AbrechnungsException(Message, InnerException, true);
		}

		private AbrechnungsException(String Message, Exception InnerException, bool istFachlich) : base(Message, InnerException)
		{
			IstFachlich = istFachlich;
		}

		protected AbrechnungsException(string Message, bool istFachlich) : base(Message)
		{
			IstFachlich = istFachlich;
		}

		public AbrechnungsException(String Message) : base(Message)
		{
		}

		/// <summary>
		/// This is the only constructor that assigns ANr. Every other path leaves it null.
		/// </summary>
		public AbrechnungsException(String Message, String ANr, Exception InnerException) : base(Message, InnerException)
		{
			this.ANr = ANr;
		}

		public String ANr;
	}

	[Serializable]
	public class VertragNotFoundException : AbrechnungsException
	{
		public VertragNotFoundException(String Message) : base(Message, true) { }
	}
}
