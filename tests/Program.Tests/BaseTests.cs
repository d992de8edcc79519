using System.Collections.Generic;
using PELRILOR.Base;
using Xunit;

namespace Program.Tests
{
	public class BaseTests
	{
		[Fact]
		public void BinarySerializer_round_trips_a_list()
		{
			var list = new List<string> { "a", "bc" };
			byte[] data = BinarySerializer.Serialize(list);
			var back = BinarySerializer.Deserialize<List<string>>(data);
			Assert.Equal(list, back);
		}
	}
}
