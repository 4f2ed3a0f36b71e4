namespace Zalrotor.Oscilloscope
{
	/// <summary>
	/// DorteVelError is a structure that holds an error instance from the instrument.
	/// It contains a integer error code and a message from the instrument corresponding
	/// to the error that occurred.
	/// </summary>
	public struct DorteVelError
	{
		/// <summary>
		/// The error code returned from the instrument
		/// </summary>
		public int ErrorCode;

		/// <summary>
		/// The message from the instrument corresponding to the error that occurred.
		/// </summary>
		public string Message;

		/// <summary>
		/// Returns the Error as a string containing the error code followed by a comma
		/// separator and then the message.
		/// </summary>
		/// <returns>Error as a string containing the error code followed by the message,
		/// separated by a comma.</returns>
		public override string ToString()
		{
			// The code always comes first and commas inside Message are not escaped, so a reader
			// must split only on the first comma: "5,Bad value, range" gives code 5.
			return string.Format("{0},{1}", ErrorCode, Message);
		}
	}
}
