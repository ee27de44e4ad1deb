/*
 * Carries the options passed to the updater. Copy clones every value but sets a new Mode, so one
 * set of arguments can be reused for another updater step.
 */
using System;

namespace BriraRex.Analyzer.Service.Shared.Models;

public class UpdaterArguments
{
    public UpdaterMode Mode { get; set; }
    public bool StartService { get; set; }
    public bool StartConFig { get; set; }        
    public string OldVersion { get; set; }
    public string NewVersion { get; set; }
    public Uri DownloadUrl { get; set; }

    /// <summary>
    /// DownloadUrl is copied by reference, since Uri is a reference type.
    /// </summary>
    public UpdaterArguments Copy(UpdaterMode mode) => new UpdaterArguments 
    { 
        Mode = mode, 
        StartService = StartService,
        StartConFig = StartConFig,
        OldVersion = OldVersion,
        NewVersion = NewVersion,
        DownloadUrl = DownloadUrl
    };
}
