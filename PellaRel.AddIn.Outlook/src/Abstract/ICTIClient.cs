/*
 * Contract for checking and placing phone calls against a database GUID.
 */
namespace PellaRel.AddIn.Outlook.Abstract
{
    public interface ICTIClient
    {
        void MakeCall(string databaseGuid, string phoneNumber);
        bool CanMakeCall(string databaseGuid);
    }
}
