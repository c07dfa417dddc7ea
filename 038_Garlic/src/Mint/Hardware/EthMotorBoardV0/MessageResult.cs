using System;

namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// A device's reply: its error code, then a space and a value when there is one, for example
    /// "0" or "0 P21435_B_2" or "10".
    /// </summary>
    public class MessageResult<TError> where TError : Enum
    {
        public TError Error { get; }

        /// <summary>
        /// Empty when the reply holds only the error code.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Error code 0 is success.
        /// </summary>
        public bool IsOk => Convert.ToInt64(Error) == 0;

        public MessageResult(TError error, string value)
        {
            Error = error;
            Value = value;
        }

        /// <summary>
        /// Throws FormatException when the reply does not start with a number.
        /// </summary>
        public static MessageResult<TError> Parse(string reply)
        {
            var parts = reply.Trim('\0', '\r', '\n', ' ').Split(new[] { ' ' }, 2);
            if (!long.TryParse(parts[0], out long code))
            {
                throw new FormatException("Reply \"" + reply + "\" does not start with an error code.");
            }
            return new MessageResult<TError>((TError)Enum.ToObject(typeof(TError), code), parts.Length > 1 ? parts[1] : "");
        }
    }
}
