/*
 * Tests workflow, activity and e-mail calls against the shared server fixture, creating each
 * test's items with AML first. Results are checked by re-reading items by id rather than trusting
 * the returned objects. The first test relies on the order of its calls: instantiate, then close,
 * start and cancel, each state checked before the next step.
 */
using System.IO;
using Aras.IOM;
using Xunit;

[Collection("server")]
public class WorkflowTests
{
	private readonly ServerFixture server;

	public WorkflowTests(ServerFixture server)
	{
		this.server = server;
	}

	[Fact]
	public void InstantiatesStartsAndClosesAWorkflow()
	{
		Innovator inn = server.Login();
		Item map = inn.applyAML("<AML><Item type='Workflow Map' action='add'><name>Review</name></Item></AML>");
		Item part = inn.applyAML("<AML><Item type='Part' action='add'><item_number>WF-1</item_number></Item></AML>");

		// The new process is expected to take its name, "Review", from the map whose id is passed.
		Item process = part.instantiateWorkflow(map.getID());
		Assert.False(process.isError(), process.ToString());
		Assert.Equal("Review", process.getProperty("name"));
		// Re-reading the Part and its "Workflow" relationship checks that the link to the process
		// was stored, not just returned.
		Item workflow = inn.getItemById("Part", part.getID()).fetchRelationships("Workflow").getRelationships("Workflow").getItemByIndex(0);
		Assert.Equal(process.getID(), workflow.getRelatedItem().getID());
		Assert.Equal("Active", workflow.getRelatedItem().getProperty("state"));

		// Close, start, cancel must stay in this order: each assertion expects the state left by
		// the previous call, Closed then Active again then Cancelled.
		process.closeWorkflow();
		Assert.Equal("Closed", inn.getItemById("Workflow Process", process.getID()).getProperty("state"));
		process.startWorkflow();
		Assert.Equal("Active", inn.getItemById("Workflow Process", process.getID()).getProperty("state"));
		process.cancelWorkflow();
		Assert.Equal("Cancelled", inn.getItemById("Workflow Process", process.getID()).getProperty("state"));

		// A fresh id from getNewID names no stored map, so an error item is expected instead of an
		// exception.
		Assert.True(part.instantiateWorkflow(inn.getNewID()).isError());
	}

	[Fact]
	public void ListsTheActivitiesAssignedToTheUser()
	{
		Innovator inn = server.Login();
		string identity = inn.getItemByKeyedName("Identity", "Administrators").getID();
		// Both activities are assigned to Administrators; only "Check" is Active, which the two
		// queries below tell apart.
		inn.applyAML("<AML><Item type='Activity' action='add'><name>Check</name><state>Active</state><Relationships>" +
			"<Item type='Activity Assignment' action='add'><related_id>" + identity + "</related_id></Item></Relationships></Item>" +
			"<Item type='Activity' action='add'><name>Done</name><state>Closed</state><Relationships>" +
			"<Item type='Activity Assignment' action='add'><related_id>" + identity + "</related_id></Item></Relationships></Item></AML>");
		// "Assigned" should yield the single Active activity, so getProperty reads "Check", while
		// "All" also counts the Closed one, giving 2.
		Item assigned = inn.getAssignedActivities("Assigned", inn.getUserID());
		Assert.Equal("Check", assigned.getProperty("name"));
		Assert.Equal(2, inn.getAssignedActivities("All", inn.getUserID()).getItemCount());
	}

	[Fact]
	public void EmailsAnItemToTheOutbox()
	{
		Innovator inn = server.Login();
		Item part = inn.applyAML("<AML><Item type='Part' action='add'><item_number>MAIL-1</item_number></Item></AML>");
		Item message = inn.newItem("EMail Message");
		message.setProperty("subject", "Look at this");
		message.setProperty("body", "A new part");
		// The identity is an unsaved item that carries only a name for email to match.
		Item identity = inn.newItem("Identity");
		identity.setProperty("name", "Administrators");
		Assert.True(part.email(message, identity));
		string[] mails = Directory.GetFiles(Path.Combine(server.Folder, "outbox"));
		// The subject and the part id must occur in the same outbox file.
		Assert.Contains(mails, m => File.ReadAllText(m).Contains("Subject: Look at this") && File.ReadAllText(m).Contains(part.getID()));

		// Renaming to an identity that does not exist makes email return false.
		identity.setProperty("name", "Nobody");
		Assert.False(part.email(message, identity));
	}
}
