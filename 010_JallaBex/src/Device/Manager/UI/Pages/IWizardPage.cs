/*
 * Lets a host wizard drive a page through its credentials model and its Next and Previous button
 * actions, labels and states.
 */
using System;

namespace JallaBex.Device.Manager.UI.Pages
{
    public interface IWizardPage
    {
        CredentialsModel Model { get; }

        Action NextAction { get; }

        string NextLabel { get; }

        Boolean NextEnabled { get; }

        Action PrevAction { get; }

        string PrevLabel { get; }

        Boolean PrevEnabled { get; }
    }
}
