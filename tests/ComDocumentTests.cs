using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.AutoDeskInventor;
using Plugins.Visio;
using static Tests.TestHost;

namespace Tests;

public class ComDocumentTests
{
    [Theory]
    [InlineData("visio", typeof(VisioRetriever))]
    [InlineData("Inventor", typeof(InventorRetriever))]
    public void NotRunningApplicationGivesNoDocumentWithoutThrowing(string process, Type retrieverType)
    {
        using var host = new TestHost();
        Assert.Contains(host.Host.Services.GetServices<IDocumentRetreiver>(), r => r.GetType() == retrieverType);
        Assert.Null(host.Host.GetDocument(Window(process, "Drawing1 - " + process)));
    }

    [Fact]
    public void ProcessCheckIsCaseInsensitiveAndAsksNoOtherProcess()
    {
        static bool Asks(object retriever, string process) => (bool)retriever.GetType()
            .GetMethod("CheckForProcess", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(retriever, [Window(process, "")])!;

        Assert.True(Asks(new VisioRetriever(), "VISIO") && Asks(new InventorRetriever(), "inventor"));
        Assert.False(Asks(new VisioRetriever(), "visio2") || Asks(new InventorRetriever(), "InventorView") || Asks(new VisioRetriever(), "notepad"));
    }
}
