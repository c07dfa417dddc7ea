/*
 * Names a group of messages and copies the given sequence into its own list at construction.
 */
using Mint.Services;
using System.Collections.Generic;

namespace Garlic
{
	public class MessageDataGroup
	{

		public List<MessageData> Messages { get; private set; } = new List<MessageData>();

		public string Name { get; private set; }

		public MessageDataGroup(IEnumerable<MessageData> messages, string name)
		{
			Messages.AddRange(messages);
			Name = name;
		}

	}
}
