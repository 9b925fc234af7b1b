using System.ServiceModel;

namespace Csc.Infrastructure.Services
{
    /// <summary>
    /// Lets the installer tell its clients how far the installation has got.
    /// </summary>
    [ServiceContract]
    public interface IProgressNotificationService
    {
        [OperationContract(IsOneWay = true)]
        void NotifyProgress(int percentage);
    }
}
