// Stand-in for the tracker's base of document retrievers that serve one application.
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        /// <summary>Asks for the document only when the application is the retriever's own.</summary>
        public DocumentInfo? GetDocument(ApplicationInfo application)
            => CheckForProcess(application) ? GetProcessDocument(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo? GetProcessDocument(ApplicationInfo application);
    }
}
