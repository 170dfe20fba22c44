/*
 * Declares the two contracts between the configurator's window and its logic. IGuiProcess covers
 * what the logic asks of the display: the tag table and tree, progress, cursors, messages and file
 * dialogs. IUserActions covers the handlers that user commands invoke. Reads and writes are Tasks
 * that take a CancellationToken, a keepAlive flag and the transitional, own and dev arguments.
 */
using FastReport;
using Galsanor.Meters;
using System;
using System.Data;
using System.Threading.Tasks;

namespace Configurator.API
{
    public enum ConnectionBusType { AutoDetect, M4, SPbus }

    /// <summary>
    /// Display side; members that take a Meter with a DataTag refer to table rows built from that
    /// meter's tags, and GetTableRowIndex maps such a pair back to a row index.
    /// </summary>
    public interface IGuiProcess
    {        
        Task InitializeTableAndTreeForMeter(Meter m);
        void EnableButtons(Meter m);
        void BlockButtons();
        void FilterTable();
        void SwitchFilterValue();
        void SwitchShowAllValue();
        void OnShowMessage(string message);
        void OnShowErrorMessage(string message);
        string ChooseOpenFileName();
        void FillTableWithValues(Meter m, string[] values);
        void MarkErrorTag(Meter m, DataTag tag);
        /// <summary>
        /// Takes the failing tags together with the whole tag array, so an implementation can find
        /// each failing tag among all of them.
        /// </summary>
        void MarkErrorTags(Meter m, DataTag[] tag, DataTag[] allTags);
        void HighlightFailedTag(Meter m, DataTag dt);
        void FillTableWithOperationals(bool[] values);
        void FillTableWithUnits(Meter m, string[] values);
        void SetFileName(string fileName);
        void SetMeterName(Meter m);
        string ChooseSaveFileName();
        /// <summary>
        /// Progress calls come as a sequence: StartProgress opens it with a title, SetProgressTitle
        /// and the two bar setters update it with a current value against a max, and EndProgress or
        /// CloseProgress finish it.
        /// </summary>
        void StartProgress(string title);
        void SetProgressTitle(string title);
        void CloseProgress();
        void EndProgress();
        void SetProgressBarValue(int current, int max);
        void SetProgressBarValueFromThread(int current, int max);
        void SetFormFlags();
        void SetCreateDbMenu(Meter[] supportedMeters);
        void LoadSettings();
        void SetupConnectionLabel(Galsanor.Comms.Connections.Connection connection);
        void OnEditTag(int row);
        void ClearTableAndTree();
        void SetEnablingAllControls(bool setup);
        void SetTitle(Meter m, string id, string ver, string factNumber);
        Task WriteTagContextMenuHandler();
        Task ReadTagContextMenuHandler();
        void SetTableValue(Meter m, DataTag tag, bool refreshColors, bool protectionOn);
        void SetTableValueManual(Meter m, DataTag tag, bool refreshColors);
        Task PreviewReport(Report report);
        Task CreateReport();
        (string, string) ShowDescExAndRange(int n);
        void DisableUnserviced();
        bool AskAboutConnection();
        void OpenConnectionSettings();
        /// <summary>
        /// Returns a CancellationToken, the type that the read and write handlers of IUserActions
        /// take as their token argument.
        /// </summary>
        System.Threading.CancellationToken ResetCancellationTokens();
        void SetWaitCursor();
        void SetStandardCursor();
        void ClearModifiedTags();
        void HighlightModifiedTag(Meter m, DataTag t, int row);
        bool paramIsNotModified(Meter m, DataTag t);
        void HighlightErrorsAndModifications();
        int GetTableRowIndex(Meter m, DataTag tag);
        void ShowDateTime(DateTime dt);
        void ClearDateTime();
    }

    /// <summary>
    /// Logic side, invoked for user commands; handlers declared as Task can be awaited by the
    /// window.
    /// </summary>
    public interface IUserActions
    {
        void OnCreateDb(Meter m);
        Task OnOpenFile();
        Task OnOpenFile(string str);
        void OnSaveFile();
        void OnSaveAsFile();
        Task OnConnect(Meter m);
        void OnDisconnect();
        /// <summary>
        /// transitional, own and dev appear together in every read, write, device-info and
        /// keep-alive member; own and dev are nullable, so either can be passed as null.
        /// </summary>
        Task OnReadDbFromDevice(bool b, bool autonaming,
            string dir,
            System.Threading.CancellationToken token, bool keepAlive, bool transitional, int? own, int? dev);
        Task OnWriteDbToDevice(bool timeFlag, System.Threading.CancellationToken token,
         bool keepAlive, bool writeAll, bool transitional, int? own, int? dev);
        void OnRestoreDb();
        void OnPrint(DataTable table);
        void OnSwitchFilter();
        void OnFilterVisibleTags();
        void OnLoadMainWindow();
        void OnEditTag(int x);
        /// <summary>
        /// selectedTagsWrite goes with the tag array, while writeAll is a separate flag, so a
        /// caller states both which tags it passes and whether all are to be written.
        /// </summary>
        Task OnWriteTag(bool selectedTagsWrite, bool timeFlag, DataTag[] tag,
            System.Threading.CancellationToken token, bool keepAlive, bool writeAll, bool transitional, int? own, int? dev);
        Task OnReadTag(bool selectedTagsRead, bool autosave, bool autonaming, string dir, 
            DataTag[] tag, System.Threading.CancellationToken token, bool keepAlive, bool transitional, int? own, int? dev);
        DataTag OnGetTag(int n);
        void OnUpdateEus();
        void GetDeviceInfo(bool transitional, int? own, int? dev, System.Threading.CancellationToken token, bool keepAlive);
        /// <summary>
        /// Takes the same transitional, own and dev arguments as the read and write calls, while
        /// DeinitKeepaliveTimer takes none.
        /// </summary>
        void InitKeepaliveTimer(bool transitional, int? own, int? dev);
        void DeinitKeepaliveTimer();
        void OnSwitchShowAll();
    }
}
