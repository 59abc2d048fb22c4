/*
 * Contract for an update step that holds package entries and upgrades an application from one
 * version to another.
 */
using JallaBex.Updater.Model;
using System;
using System.Collections.Generic;

namespace JallaBex.Updater
{
    public interface IUpdateScript
    {
        List<PackageEntry> Files { get;set; }

        void Upgrade(Application application, Model.Version oldVersion, Model.Version newVersion);
    }
}
