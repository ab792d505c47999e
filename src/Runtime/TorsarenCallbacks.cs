/*
 * Declares the void delegate types the runtime uses to pass device state and operation results to
 * Simpl+ modules, with one type for each kind of update. Every parameter is either a ushort or a
 * SimplSharpString, so each numeric argument must fit in 0 to 65535. Several types come in page
 * and row pairs: one carries page, pages and count, and the other carries one slot's data.
 */
using Crestron.SimplSharp;

namespace Torsaren.N40Plus.Runtime
{
    // Callback delegates for Simpl+ event handlers.
    public delegate void TorsarenConnectionCallback(
        ushort connection,
        ushort authenticated,
        SimplSharpString adapter,
        ushort errorCode,
        SimplSharpString errorMessage);

    /// <summary>
    /// Identifiers such as outputId and streamId are strings, while layoutId and positionId are
    /// ushort, so layout and position values above 65535 cannot be passed.
    /// </summary>
    public delegate void TorsarenCanvasCallback(
        SimplSharpString outputId,
        ushort layoutId,
        ushort positionId,
        SimplSharpString streamId,
        SimplSharpString streamName,
        SimplSharpString resolution,
        ushort occupied,
        ushort live);

    /// <summary>
    /// This is the widest signature here, with thirteen arguments. bitrate, audioSampling and
    /// audioChannels are ushort, while frameRate and resolution are passed as text.
    /// </summary>
    public delegate void TorsarenDecoderCallback(
        SimplSharpString sourceId,
        SimplSharpString sourceName,
        SimplSharpString sourceUrl,
        ushort online,
        SimplSharpString sourceType,
        SimplSharpString resolution,
        SimplSharpString frameRate,
        SimplSharpString codec,
        ushort bitrate,
        ushort audioSampling,
        ushort audioChannels,
        SimplSharpString status,
        SimplSharpString warning);

    /// <summary>
    /// Pairs a ushort operation code with a single string payload, so any structured data has to be
    /// serialized into that one string.
    /// </summary>
    public delegate void TorsarenDataCallback(ushort operation, SimplSharpString sanitizedJson);
    public delegate void TorsarenEncoderCallback(
        ushort inputSignal,
        SimplSharpString inputSource,
        SimplSharpString resolution,
        SimplSharpString frameRate,
        SimplSharpString codec,
        ushort bitrate,
        ushort hbActive,
        ushort hxActive,
        ushort connections,
        SimplSharpString status);

    public delegate void TorsarenPresetCallback(
        ushort index,
        ushort id,
        SimplSharpString name,
        ushort current);

    /// <summary>
    /// Carries paging totals plus the current preset's id, validity flag and name in one call,
    /// separate from the per-slot rows.
    /// </summary>
    public delegate void TorsarenPresetPageCallback(
        ushort page,
        ushort pages,
        ushort count,
        ushort currentId,
        ushort currentValid,
        SimplSharpString currentName);

    /// <summary>
    /// Supplies one row per slot; slot gives its position on the current page, and id and name
    /// identify the preset shown there.
    /// </summary>
    public delegate void TorsarenPresetSlotCallback(
        ushort slot,
        ushort id,
        SimplSharpString name,
        ushort loaded,
        ushort current);

    public delegate void TorsarenPresetPendingCallback(ushort id, ushort active);
    public delegate void TorsarenDockStatusCallback(
        SimplSharpString fourK,
        SimplSharpString gain,
        SimplSharpString uptime,
        SimplSharpString temperature,
        ushort anonymous);

    /// <summary>
    /// The argument list mixes ushort values such as usbPort with string values such as sampleRate
    /// and channels, so some numbers arrive as text.
    /// </summary>
    public delegate void TorsarenDockOutputCallback(
        ushort slot,
        SimplSharpString id,
        ushort present,
        ushort connected,
        ushort audio,
        SimplSharpString configured,
        SimplSharpString actual,
        SimplSharpString color,
        SimplSharpString codec,
        ushort usbPort,
        SimplSharpString sampleRate,
        SimplSharpString channels);

    public delegate void TorsarenDockResolutionCallback(
        ushort slot,
        SimplSharpString resolution,
        ushort allowed);

    /// <summary>
    /// Percentages and temperatureC share the ushort range, which holds nothing below zero and
    /// nothing above 65535.
    /// </summary>
    public delegate void TorsarenSystemCallback(
        ushort cpuPercent,
        ushort memoryPercent,
        ushort diskPercent,
        ushort temperatureC,
        ushort maintenanceEnabled);

    /// <summary>
    /// storageFreeMb is a ushort, so the largest free space it can report is 65535 MB.
    /// </summary>
    public delegate void TorsarenRecordCallback(
        ushort recording,
        ushort storageReady,
        ushort storageFreeMb,
        SimplSharpString status);

    public delegate void TorsarenDeviceCallback(
        SimplSharpString model,
        SimplSharpString hostname,
        SimplSharpString firmware,
        SimplSharpString hardware,
        SimplSharpString serialNumber,
        ushort mode,
        ushort revision);

    public delegate void TorsarenTallyCallback(ushort program, ushort preview);
    public delegate void TorsarenWindowCallback(
        ushort slot,
        ushort positionId,
        SimplSharpString sourceId,
        SimplSharpString sourceName,
        SimplSharpString resolution,
        ushort status);

    /// <summary>
    /// Uses the same errorCode and errorMessage pair as the connection callback, keyed by the
    /// operation value.
    /// </summary>
    public delegate void TorsarenOperationCallback(
        ushort operation,
        ushort success,
        ushort errorCode,
        SimplSharpString errorMessage);

    public delegate void TorsarenDockPresetStatusCallback(
        ushort slot,
        SimplSharpString status);

    /// <summary>
    /// kind is the first argument here and in the row delegate, so a single page and row handler
    /// pair can serve several lists told apart by that value.
    /// </summary>
    public delegate void TorsarenListPageCallback(
        ushort kind,
        ushort page,
        ushort pages,
        ushort count);

    public delegate void TorsarenListRowCallback(
        ushort kind,
        ushort slot,
        SimplSharpString id,
        SimplSharpString name,
        SimplSharpString detail,
        ushort loaded,
        ushort status);

    public delegate void TorsarenOutputCallback(
        ushort index,
        SimplSharpString id,
        SimplSharpString type,
        ushort connected,
        SimplSharpString configuredResolution,
        SimplSharpString actualResolution);

    /// <summary>
    /// Types from here to the end use a Handler suffix but are declared the same way as the
    /// callbacks above.
    /// </summary>
    public delegate void TorsarenCubeRecordHandler(
        ushort valid,
        ushort recording,
        ushort saving,
        ushort channelsValid,
        ushort count,
        ushort mode);

    public delegate void TorsarenCubeChannelHandler(
        ushort channel,
        ushort present,
        ushort recording,
        SimplSharpString name,
        SimplSharpString source,
        SimplSharpString address,
        SimplSharpString duration);

    public delegate void TorsarenCubeStorageHandler(
        ushort valid,
        ushort count,
        SimplSharpString selectedDisk,
        SimplSharpString sanitizedJson);

    /// <summary>
    /// Has the same page, pages and count shape as the list page delegate, but without kind, so it
    /// covers a single list.
    /// </summary>
    public delegate void TorsarenCubeSourcePageHandler(
        ushort page,
        ushort pages,
        ushort count);

    public delegate void TorsarenCubeSourceRowHandler(
        ushort slot,
        ushort loaded,
        SimplSharpString name,
        SimplSharpString address,
        SimplSharpString group);
}
