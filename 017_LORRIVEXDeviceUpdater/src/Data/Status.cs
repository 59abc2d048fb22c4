using System;

namespace LORRIVEX.DeviceUpdater.Data
{
    /// <summary>
    /// None is declared last, so it is not the default zero value; a new Phase variable starts as
    /// Checking.
    /// </summary>
    public enum Phase
    {
        Checking,
        Preparation,
        Execution,
        None
    }

    /// <summary>
    /// Progress of the update.
    /// </summary>
    public enum ProgessStatus
    {
        /// <summary>
        /// Update has started.
        /// </summary>
        Started,
        /// <summary>
        /// Progress of the update.
        /// </summary>
        Processing,
        /// <summary>
        /// Update has succesfully finished
        /// </summary>
        Finished,
        /// <summary>
        /// Update has failed.
        /// </summary>
        Error
    }    

    /// <summary>
    /// The reasons why an update may fail.
    /// </summary>
    public enum UpdateFailureCodes
    {
        /// <summary>
        /// An undefinded error occured.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// There was an error with initialization, no update will be done.
        /// </summary>
        InitializationError,

        /// <summary>
        /// Device information could not be received.
        /// </summary>
        DeviceInformationError,

        /// <summary>
        /// Update Package could not be loaded or an invalid updatepackage was applied.
        /// </summary>
        UpdatePackageCompatibilityError,

        /// <summary>
        /// Update to the device is not allowed (e.g. downgrade or update with package for different article number)
        /// </summary>
        UpdateNotAllowed,

        /// <summary>
        /// The complete update could not be done.
        /// </summary>
        DeviceCanNotBeUpdated,

        /// <summary>
        /// There was an error while trying to e.g. reset the device
        /// </summary>
        DeviceActionError,

        /// <summary>
        /// A communication error occured. Update in all probability did not succeed.
        /// </summary>
        CommunicationError,

        /// <summary>
        /// Could not establish connection used for update
        /// </summary>
        CoultNotConnect,

        /// <summary>
        /// A generic error occured in the update process
        /// </summary>
        GenericError,

        /// <summary>
        /// User cancelled the update.
        /// </summary>
        UserCancel,

        /// <summary>
        /// Data within the backup could not be loaded; probably due to incompatibility with newer firmware
        /// </summary>
        BackupIncompatible,

        /// <summary>
        /// Error Updating a reader
        /// </summary>
        ReaderUpdateError
    }

}
