/*
 * Factory the WiX managed host calls to construct Bootstrapper with the engine and the
 * command-line settings.
 */
using WixToolset.Mba.Core;

namespace JallaBex.Device.Manager.Setup.UI
{
    public class BootstrapperFactory : BaseBootstrapperApplicationFactory
    {
        #region Protected methods

        protected override IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand command)
        {
            return new Bootstrapper(engine, command);
        }

        #endregion
    }
}
