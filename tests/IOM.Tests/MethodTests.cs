using Aras.IOM;
using Xunit;

[Collection("server")]
public class MethodTests
{
	private readonly ServerFixture server;

	public MethodTests(ServerFixture server)
	{
		this.server = server;
	}

	private Innovator AddMethod(string name, string code)
	{
		Innovator inn = server.Login();
		Item method = inn.newItem("Method", "add");
		method.setProperty("name", name);
		method.setProperty("method_type", "C#");
		method.setProperty("method_code", code);
		Assert.False(method.apply().isError());
		return inn;
	}

	[Fact]
	public void AppliesAMethodToItsBody()
	{
		Innovator inn = AddMethod("Greet", "return getInnovator().newResult(\"Hello \" + this.getProperty(\"who\"));");
		Item result = inn.applyMethod("Greet", "<who>world</who>");
		Assert.False(result.isError(), result.ToString());
		Assert.Equal("Hello world", result.getResult());
		// A variable that is declared but never used must not stop the method from running.
		AddMethod("Warns", "int unused;\nreturn getInnovator().newResult(\"ok\");");
		Assert.Equal("ok", inn.applyMethod("Warns", "").getResult());
	}

	[Fact]
	public void MethodCodeAppliesAml()
	{
		Innovator inn = AddMethod("FindPart", "return getInnovator().applyAML(\"<AML><Item type='Part' action='get'><item_number>\" + getProperty(\"number\") + \"</item_number></Item></AML>\");");
		inn.applyAML("<AML><Item type='Part' action='add'><item_number>M-1</item_number><name>Found</name></Item></AML>");
		Item found = inn.applyMethod("FindPart", "<number>M-1</number>");
		Assert.Equal("Found", found.getProperty("name"));
	}

	[Fact]
	public void ACompileErrorNamesTheLineOfTheMethodCode()
	{
		Innovator inn = AddMethod("Broken", "string s = \"fine\";\nreturn nosuch;");
		Item result = inn.applyMethod("Broken", "");
		Assert.True(result.isError());
		// Line numbers count from the stored method code, where return nosuch is the second line.
		Assert.Contains("Line number 2,", result.getErrorString());
		Assert.True(inn.applyMethod("NoSuchMethod", "").isError());
	}

	[Fact]
	public void AnUnchangedMethodRunsInTheAssemblyFirstCompiled()
	{
		Innovator inn = AddMethod("WhoAmI", "return getInnovator().newResult(GetType().Assembly.Location);");
		string first = inn.applyMethod("WhoAmI", "").getResult();
		Assert.NotEqual("", first);
		// Both calls report the same assembly location, so the unchanged code is not built again
		// between them.
		Assert.Equal(first, inn.applyMethod("WhoAmI", "").getResult());
	}
}
