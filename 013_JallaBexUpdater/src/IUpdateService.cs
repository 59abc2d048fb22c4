/*
 * WCF service contract with a single operation that registers an application.
 */
using JallaBex.Updater.Model;
using System.ServiceModel;

namespace JallaBex.Updater
{
    [ServiceContract()]
    public interface IUpdateService
    {
       [OperationContract]
       void Register(Application application);
    }
}
