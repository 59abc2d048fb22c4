/*
 * Abstract base for commands: it holds the id, Optlock and an optional LastModified timestamp, and
 * subclasses implement Execute, reporting success as a bool.
 */
using System;
using log4net;

namespace JallaBex.Device.Manager {

    public abstract class Command {

        protected readonly ILog logger;

        public long Id { get; private set; }

        public long Optlock { get; private set; }

        public DateTime? LastModified { get; }

        protected Command(long id, long optlock) : this(id, optlock, null) {}

        protected Command(long id, long optlock, DateTime? lastModified) {
            // GetType() returns the runtime subclass, so log lines are attributed to, for example,
            // ReadEidCommand rather than Command.
            logger = LogManager.GetLogger(GetType());
            LastModified = lastModified;
            Optlock = optlock;
            Id = id;
        }

        public abstract bool Execute();

    }

}
