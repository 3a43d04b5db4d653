/*
 * Contract with five methods that each accept one message string and return nothing.
 */
#pragma warning disable

namespace App.Logging
{
    public interface IBreadcrumbSink
    {
        void AddCrumb(string message);
        void AddBreadcrumb(string message);
        void Mark(string message);
        void Note(string message);
        void Trace(string message);
    }
}
