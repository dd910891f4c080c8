using Aras.IOM;
using Xunit;

public class LocalTests
{
	[Fact]
	public void Smoke()
	{
		Innovator inn = IomFactory.CreateInnovator(IomFactory.CreateHttpServerConnection("http://127.0.0.1:1/", "db", "u", "p"));
		Item item = inn.newItem("Part", "get");
		item.setProperty("item_number", "P1");
		Assert.Equal("P1", item.getProperty("item_number"));
	}
}
