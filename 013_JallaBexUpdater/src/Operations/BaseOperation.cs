/*
 * Base for update steps that can be undone: each has Execute and Rollback and a log4net logger
 * named after its concrete type. IsInTransaction reports whether an ambient System.Transactions
 * transaction is present.
 */
using log4net;
using System.Transactions;

namespace JallaBex.Updater.Operations
{
    public abstract class BaseOperation
    {
        protected readonly ILog logger;

        public BaseOperation()
        {
            this.logger = LogManager.GetLogger(GetType());
        }

        protected bool IsInTransaction => Transaction.Current != null;

        public abstract void Execute();

        public abstract void Rollback();
    }
}
