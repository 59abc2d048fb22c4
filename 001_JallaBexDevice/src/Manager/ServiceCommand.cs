/*
 * Base for commands that act on a service of type T, which it keeps for subclasses to use in
 * Execute.
 */
namespace JallaBex.Device.Manager {

    public abstract class ServiceCommand<T> : Command {

        protected readonly T service;

        protected ServiceCommand(T service, long id, long optlock) : base(id, optlock) {
            this.service = service;
        }

    }

}
