/*
 * A WPF view model that drives a serial-port controller object and lists the child units it hears
 * from. Commands built in the constructor open a port and query the parent device. They also
 * search for child units by byte ID, read and write those units' data and hold registers, and run
 * a three-point calibration. Controller events add units to TwlS01lcHandleViewModels under
 * lockBoadParams, start a hold-register read that fills each new unit's BP, and append timestamped
 * AD values to the units. Many commands treat ID 120 as every listed unit. File and confirmation
 * dialogs are requested through messenger messages whose callbacks must run before Send returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using TorriVo;
using BravetoMnstbpControlWPF.Model;
using BravetoMnstbpControlWPF.survices;
using BravetoMnstbpControlWPF.ViewModel;
using System.Text.Json;

namespace BravetoMnstbpControlWPF.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    /// 

    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Plain settable record of a unit ID byte, a code byte and an int count; the acks list
        /// holds instances of it.
        /// </summary>
        public class Ack
        {
            public byte id { get; set; }
            public byte code { get; set; }
            public int nAck { get; set; }
            public Ack() { }
        }
        /// <summary>
        /// Same shape as Ack, but with two code bytes and no unit ID; the ackParents list holds
        /// instances of it.
        /// </summary>
        public class AckParent
        {
            public byte code1 { get; set; }
            public byte code2 { get; set; }
            public int nAck { get; set; }
            public AckParent() { }
        }
        private List<byte> reserveStopIDList;
        private CancellationTokenSource thCancelTokenSrc0;
        /// <summary>
        /// Created afresh each time the remote-wait polling loop starts, and also by the state
        /// query. The loop checks it once per round, and unchecking the wait option cancels
        /// whichever source is stored at that moment.
        /// </summary>
        private CancellationTokenSource thCancelTokenSrc1;
        /// <summary>
        /// Created when a calibration starts and cancelled by stopCalibCommand. The calibration
        /// checks it before each AD start and after each one-second poll wait, and returns without
        /// writing anything when it is set.
        /// </summary>
        private CancellationTokenSource thCancelTokenSrc2;

        // デバイスへの送信コマンドから応答が帰ってくるまでは,ウィンドウを閉じられない
        private bool _NotWaitingCommandAck = true;
        /// <summary>
        /// Set to false for the duration of the child search, the settings write and the state
        /// query, and back to true when each finishes. A successful port open also sets it to true.
        /// </summary>
        public bool NotWaitingCommandAck
        {
            set => Set(ref _NotWaitingCommandAck, value);
            get { return _NotWaitingCommandAck; }
        }

        // NotWaitingCommandAckに似ているが,送信は行わない.但しNotWaitingCommandAckは転送速度試験以外が利用
        private bool _NotOnTransferTesting = true;
        public bool NotOnTransferTesting
        {
            set => Set(ref _NotOnTransferTesting, value);
            get { return _NotOnTransferTesting; }
        }

        private STAT_PARSE_MSG_HEAD stat_parse_msg = STAT_PARSE_MSG_HEAD.WAIT_HEADER_H;
        private DateTime date0 = new DateTime(2000, 1, 1, 0, 0, 0);
        private int len_data_part = 0;
        private int cnt_data_part = 0;
        private byte[] rcv_data_part = new byte[512];
        private int cnt_rcv_dummy_data = 0;
        /// <summary>
        /// These defaults are replaced in the constructor by values from the loaded settings.
        /// span_retry and times_retry are passed to the child search.
        /// </summary>
        private int check_span = 100;
        private int times_retry = 3;
        private int span_retry = 400;


        private string _strLog;
        /// <summary>
        /// Whole log text shown in the view. printLog puts each new line in front, so the newest
        /// entry comes first, and clearLogCommand empties it.
        /// </summary>
        public string StrLog
        {
            set => Set(ref _strLog, value);
            get { return _strLog; }
        }
        private string _strCmd;
        public string StrCmd
        {
            set => Set(ref _strCmd, value);
            get { return _strCmd; }
        }

        private byte _searchChildID = 1;
        public byte SearchChildID
        {
            set => Set(ref _searchChildID, value);
            get { return _searchChildID; }
        }

        /// <summary>
        /// Inclusive bounds for rangeSearchChildCommand. If the start is greater than the end, the
        /// loop runs no times.
        /// </summary>
        private byte _startSearchChildID = 1;
        public byte StartSearchChildID
        {
            set => Set(ref _startSearchChildID, value);
            get { return _startSearchChildID; }
        }

        private byte _endSearchChildID = 1;
        public byte EndSearchChildID
        {
            set => Set(ref _endSearchChildID, value);
            get { return _endSearchChildID; }
        }

        private TwlS01lcHandleViewModel _selectedTwlS01lcHandleViewModel;
        public TwlS01lcHandleViewModel SelectedTwlS01lcHandleViewModel
        {
            set => Set(ref _selectedTwlS01lcHandleViewModel, value);
            get { return _selectedTwlS01lcHandleViewModel; }
        }

        private ObservableCollection<CalibData> _calibDatas;
        public ObservableCollection<CalibData> CalibDatas
        {
            set => Set(ref _calibDatas, value);
            get { return _calibDatas; }
        }

        private int _selectedIndexSpeedTestResults = 0;
        public int SelectedIndexSpeedTestResults
        {
            set => Set(ref _selectedIndexSpeedTestResults, value);
            get => _selectedIndexSpeedTestResults;
        }

        /// <summary>
        /// Filled in the constructor with one row for each sRetry/rcrlim pair, 90 rows in all, each
        /// starting with a zero duration.
        /// </summary>
        private ObservableCollection<SpeedTestResult> _speedTestResults = new ObservableCollection<SpeedTestResult>();
        public ObservableCollection<SpeedTestResult> SpeedTestResults
        {
            set => Set(ref _speedTestResults, value);
            get => _speedTestResults;
        }

        private int _selectedIndexNumGenTestDatas = 0;
        public int SelectedIndexNumGenTestDatas
        {
            set => Set(ref _selectedIndexNumGenTestDatas, value);
            get => _selectedIndexNumGenTestDatas;
        }

        private List<int> _numGenTestDatas = new List<int> { 32, 64, 128, 256, 512, 1024, 2048, 4096 };
        public List<int> NumGenTestDatas
        {
            set => Set(ref _numGenTestDatas, value);
            get => _numGenTestDatas;
        }

        private readonly Object acklock = new Object();
        private List<Ack> acks = new List<Ack>();
        private List<AckParent> ackParents = new List<AckParent>();


        private Object lock_buf_rcv = new Object();
        private Queue<byte> buf_rcv = new Queue<byte>();

        /// <summary>
        /// The single controller for the serial link. Every device command in this class goes
        /// through it, and its two arrival events are subscribed once in the constructor.
        /// </summary>
        private BravetoMnstbpControl bravetoMnstbpControl = new BravetoMnstbpControl();
        private RelayCommand _searchPortCommand;
        public RelayCommand SearchPortCommand => _searchPortCommand;


        private int _selectedIndexParentCh = 0;
        public int SelectedIndexParentCh
        {
            set => Set(ref _selectedIndexParentCh, value);
            get => _selectedIndexParentCh;
        }

        private int _selectedIndexPort = 0;
        public int SelectedIndexPort
        {
            set => Set(ref _selectedIndexPort, value);
            get => _selectedIndexPort;
        }
        /// <summary>
        /// One row of the transfer-speed table: software retry count, recovery limit and measured
        /// time. Each property raises change notification through Set, so edits to a row show in
        /// the bound table.
        /// </summary>
        public class SpeedTestResult : ViewModelBase
        {
            private byte _sRetry;
            public byte sRetry
            {
                set => Set(ref _sRetry, value);
                get => _sRetry;
            }

            private byte _rcrlim;
            public byte rcrlim
            {
                set => Set(ref _rcrlim, value);
                get => _rcrlim;
            }

            private TimeSpan _ts;
            public TimeSpan ts
            {
                set => Set(ref _ts, value);
                get => _ts;
            }
        }
        SpeedTestResult result_best;
        private RelayCommand _searchChildCommand;
        public RelayCommand SearchChildCommand => _searchChildCommand;
        private RelayCommand<byte> _rangeSearchChildCommand;
        public RelayCommand<byte> RangeSearchChildCommand => _rangeSearchChildCommand;
        private RelayCommand _sendPacketCommand;
        public RelayCommand SendPacketCommand => _sendPacketCommand;
        private RelayCommand<byte> _startMeasureCommand;
        public RelayCommand<byte> StartMeasureCommand => _startMeasureCommand;
        private RelayCommand<byte> _stopMeasureCommand;
        public RelayCommand<byte> StopMeasureCommand => _stopMeasureCommand;
        private RelayCommand<byte> _startSendDummyDataCommand;
        public RelayCommand<byte> StartSendDummyDataCommand => _startSendDummyDataCommand;
        private RelayCommand<byte> _startSendCommand;
        public RelayCommand<byte> StartSendCommand => _startSendCommand;
        private RelayCommand _changePortCommand;
        public RelayCommand ChangePortCommand => _changePortCommand;

        private int _selectedIndexBoad = 0;
        public int SelectedIndexBoad
        {
            set => Set(ref _selectedIndexBoad, value);
            get => _selectedIndexBoad;
        }


        private RelayCommand _changeBoadIDCommand;
        public RelayCommand ChangeBoadIDCommand => _changeBoadIDCommand;
        private RelayCommand<byte> _sendStopCommand;
        public RelayCommand<byte> SendStopCommand => _sendStopCommand;
        private RelayCommand _sendTimeAdjustCommand;
        public RelayCommand SendTimeAdjustCommand => _sendTimeAdjustCommand;
        private RelayCommand _clearLogCommand;
        public RelayCommand ClearLogCommand => _clearLogCommand;
        private RelayCommand<byte> _sendSettingCommand;
        public RelayCommand<byte> SendSettingCommand => _sendSettingCommand;
        private RelayCommand _addCalibDataLineCommand;
        public RelayCommand AddCalibDataLineCommand => _addCalibDataLineCommand;
        private RelayCommand _getValCommand;
        public RelayCommand GetValCommand => _getValCommand;
        private RelayCommand _executeCalibCommand;
        public RelayCommand ExecuteCalibCommand => _executeCalibCommand;
        private RelayCommand _sendCalibResultCommand;
        public RelayCommand SendCalibResultCommand => _sendCalibResultCommand;
        private RelayCommand<byte> _saveNewCommand;
        public RelayCommand<byte> SaveNewCommand => _saveNewCommand;
        private RelayCommand _loadCommand;
        public RelayCommand LoadCommand => _loadCommand;
        private RelayCommand<byte> _clearDataCommand;
        public RelayCommand<byte> ClearDataCommand => _clearDataCommand;

        private RelayCommand<byte> _clearBufferCommand;
        public RelayCommand<byte> ClearBufferCommand => _clearBufferCommand;

        private RelayCommand<byte> _clearChildCommand;
        public RelayCommand<byte> ClearChildCommand => _clearChildCommand;
        private RelayCommand _saveOverwriteCommand;
        public RelayCommand SaveOverwriteCommand => _saveOverwriteCommand;
        private RelayCommand<byte> _startTransferSpeedTestSweepCommand;
        public RelayCommand<byte> StartTransferSpeedTestSweepCommand => _startTransferSpeedTestSweepCommand;
        private RelayCommand<byte> _stopTransferSpeedTestCommand;
        public RelayCommand<byte> StopTransferSpeedTestCommand => _stopTransferSpeedTestCommand;
        private RelayCommand<byte> _startTransferSpeedTestCommand;
        public RelayCommand<byte> StartTransferSpeedTestCommand => _startTransferSpeedTestCommand;
        private RelayCommand _dummyCommand;
        public RelayCommand DummyCommand => _dummyCommand;
        private RelayCommand<byte> _continueRemoteWaitCommand;
        public RelayCommand<byte> ContinueRemoteWaitCommand => _continueRemoteWaitCommand;
        private RelayCommand<byte> _reserveEntRemoteWaitCommand;
        public RelayCommand<byte> ReserveEntRemoteWaitCommand => _reserveEntRemoteWaitCommand;

        private bool _isCheckedContinueRemoteWait = false;
        public bool IsCheckedContinueRemoteWait
        {
            set => Set(ref _isCheckedContinueRemoteWait, value);
            get => _isCheckedContinueRemoteWait;
        }
        private bool _isCheckedReserveEntRemoteWait = false;
        public bool IsCheckedReserveEntRemoteWait
        {
            set => Set(ref _isCheckedReserveEntRemoteWait, value);
            get => _isCheckedReserveEntRemoteWait;
        }

        private bool _isCheckedReserveStop = false;
        public bool IsCheckedReserveStop
        {
            set => Set(ref _isCheckedReserveStop, value);
            get => _isCheckedReserveStop;
        }
        private RelayCommand<byte> _reserveStopCommand;
        public RelayCommand<byte> ReserveStopCommand => _reserveStopCommand;
        private RelayCommand<byte> _rebootCommand;
        public RelayCommand<byte> RebootCommand => _rebootCommand;
        private RelayCommand<byte> _readDataCommand;
        public RelayCommand<byte> ReadDataCommand => _readDataCommand;
        private RelayCommand<byte> _getSettingCommand;
        public RelayCommand<byte> GetSettingCommand => _getSettingCommand;
        private RelayCommand<byte> _getStateCommand;
        public RelayCommand<byte> GetStateCommand => _getStateCommand;
        private RelayCommand<byte> _startSalvageDataCommand;
        public RelayCommand<byte> StartSalvageDataCommand => _startSalvageDataCommand;

        private byte _startrcrlim = 1;
        public byte Startrcrlim
        {
            set => Set(ref _startrcrlim, value);
            get => _startrcrlim;
        }
        private byte _startsRetry = 0;
        public byte StartsRetry
        {
            set => Set(ref _startsRetry, value);
            get => _startsRetry;
        }

        private RelayCommand<byte> _createSaveSamplingDataFile;
        public RelayCommand<byte> CreateSaveSamplingDataFile => _createSaveSamplingDataFile;
        private RelayCommand<byte> _selectSaveSamplingDataFile;
        public RelayCommand<byte> SelectSaveSamplingDataFile => _selectSaveSamplingDataFile;
        private RelayCommand<byte> _deselectSaveSamplingDataFile;
        public RelayCommand<byte> DeselectSaveSamplingDataFile => _deselectSaveSamplingDataFile;
        private RelayCommand _setParentSettingCommand;
        public RelayCommand SetParentSettingCommand => _setParentSettingCommand;
        private RelayCommand _saveSettingRebootParentCommand;
        public RelayCommand SaveSettingRebootParentCommand => _saveSettingRebootParentCommand;
        private RelayCommand _resetRebootParentCommand;
        public RelayCommand ResetRebootParentCommand => _resetRebootParentCommand;
        private RelayCommand _rebootParentDeviceCommand;
        public RelayCommand RebootParentDeviceCommand => _rebootParentDeviceCommand;
        private RelayCommand _getParentSettingCommand;
        public RelayCommand GetParentSettingCommand => _getParentSettingCommand;
        private RelayCommand _getParentChCommand;
        public RelayCommand GetParentChCommand => _getParentChCommand;
        private RelayCommand _setParentChCommand;
        public RelayCommand SetParentChCommand => _setParentChCommand;
        private RelayCommand _getParentAppIDCommand;
        public RelayCommand GetParentAppIDCommand => _getParentAppIDCommand;
        private RelayCommand _setParentAppIDCommand;
        public RelayCommand SetParentAppIDCommand => _setParentAppIDCommand;

        /// <summary>
        /// Filled by getParentDeviceInfo. ChParent and AppIDParent are also updated by the get
        /// commands, and they are the values the set commands send to the parent device.
        /// </summary>
        private int _SIDParent;
        public int SIDParent
        {
            set => Set(ref _SIDParent, value);
            get => _SIDParent;
        }
        private byte _ChParent;
        public byte ChParent
        {
            set => Set(ref _ChParent, value);
            get => _ChParent;
        }
        private uint _AppIDParent;
        public uint AppIDParent
        {
            set => Set(ref _AppIDParent, value);
            get => _AppIDParent;
        }
        private RelayCommand<byte> _startCalibCommand;
        public RelayCommand<byte> StartCalibCommand => _startCalibCommand;
        private RelayCommand _stopCalibCommand;
        public RelayCommand StopCalibCommand => _stopCalibCommand;

        /// <summary>
        /// Lock handed to WPF through collection synchronization in the constructor. It is taken
        /// when the data-arrived handler adds a row and when clearChildCommand clears or removes
        /// rows.
        /// </summary>
        private object lockBoadParams = new object();

        private ObservableCollection<TwlS01lcHandleViewModel> _TwlS01lcHandleViewModels = new ObservableCollection<TwlS01lcHandleViewModel>();
        public ObservableCollection<TwlS01lcHandleViewModel> TwlS01lcHandleViewModels
        {
            set => Set(ref _TwlS01lcHandleViewModels, value);
            get => _TwlS01lcHandleViewModels;
        }
        private ObservableCollection<String> _portNameList;
        public ObservableCollection<String> PortNameList
        {
            set => Set(ref _portNameList, value);
            get => _portNameList;
        }
        private int _readStartAddr = 0;
        public int ReadStartAddr
        {
            set => Set(ref _readStartAddr, value);
            get => _readStartAddr;
        }
        private int _readLen = 0;
        public int ReadLen
        {
            set => Set(ref _readLen, value);
            get => _readLen;
        }

        /// <summary>
        /// Settings object loaded in the constructor. Only its check span, retry count and retry
        /// span are copied into fields here.
        /// </summary>
        private SystemSetting _setting;
        private SystemSetting Setting
        {
            set => Set(ref _setting, value);
            get => _setting;
        }

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel()
        {
            // Events from the control library can add rows off the UI thread. Synchronization lets
            // WPF bindings read the collection while it changes; adding and removing rows takes
            // the same lock.
            BindingOperations.EnableCollectionSynchronization(TwlS01lcHandleViewModels, lockBoadParams);

            // The settings are loaded before any command is created, so the search command already
            // sees the configured retry values on its first use.
            SystemSetting setting = new SystemSetting();
            setting.Load("C:\\tmp\\setting.ini");
            check_span = setting.CheckSpan;
            times_retry = setting.TimesRetry;
            span_retry = setting.SpanRetry;
            Setting = setting;

            // Builds the 90-row speed table, with sRetry 0–9 outer and rcrlim 1–9 inner, so a
            // row's index is sRetry*9 + (rcrlim-1). For example, sRetry 2 with rcrlim 4 is row 21.
            for (byte sRetry = 0; sRetry <= 9; sRetry++)
            {
                for (byte rcrlim = 1; rcrlim <= 9; rcrlim++)
                {
                    this.SpeedTestResults.Add(new SpeedTestResult()
                    {
                        sRetry = sRetry,
                        rcrlim = rcrlim,
                        ts = new TimeSpan(0)
                    });
                }
            }
            // Attached once for the life of the view model. The port itself is opened later by
            // changePortCommand.
            bravetoMnstbpControl.OnDataArrivedFromChildUnit += BravetoMnstbpControl_OnDataArrivedFromChildUnit;
            bravetoMnstbpControl.OnADValBufferDataArrived += BravetoMnstbpControl_OnADValBufferDataArrived;

            _searchPortCommand = new RelayCommand(() =>
            {
                scanCOMPort();
            });

            // Refuses to run without an open port. Otherwise it keeps NotWaitingCommandAck false
            // while the controller searches with the configured retry span and count, and logs the
            // start and the end of the search.
            _searchChildCommand = new RelayCommand(async () =>
            {
                if (!bravetoMnstbpControl.IsOpen)
                {
                    printLog("COMPORTを選択してください");
                    return;
                }

                NotWaitingCommandAck = false;
                printLog("子機サーチ開始");
                await bravetoMnstbpControl.SearchChildUnitAsync(span_retry, times_retry);
                NotWaitingCommandAck = true;
                printLog("子機サーチ終了");
            });
            // Probes only IDs that are already listed. Each one's stat_remote is reset to 0 and a
            // one-byte read of data register 0 is sent, one unit after another. A nonzero status
            // is logged as no response. The remote flag returns to 1 only if the data-arrived
            // handler runs for that unit.
            _rangeSearchChildCommand = new RelayCommand<byte>(async dummy =>
            {
                printLog(string.Format("ID{0}からID{1}までサーチ開始", _startSearchChildID, _endSearchChildID));
                for (byte id = _startSearchChildID; id <= _endSearchChildID; id++)
                {
                    TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.FirstOrDefault(p => p.ID == id);
                    if (vm == null)
                    {
                        continue;
                    }
                    vm.stat_remote = 0;
                    var ret = await bravetoMnstbpControl.ReadDataRegister(id, 0, 1);
                    if (ret.Item1 != 0)
                    {
                        printLog(string.Format("ID{0}からの応答なし", id));
                    }
                }
            });
            // Writes 1 to the START_MEASUREMNT data register of one unit. It does nothing unless
            // the port is open and at least one unit is listed, and a zero return counts as
            // success.
            _startMeasureCommand = new RelayCommand<byte>(async id =>
            {
                if (!bravetoMnstbpControl.IsOpen)
                    return;
                if (TwlS01lcHandleViewModels.Count() == 0) return;
                int iRet = await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.START_MEASUREMNT, 1, new byte[] { 0x01 });
                if (iRet == 0)
                {
                    printLog(string.Format("ID{0}:コマンド送信成功/計測開始", id));
                }
                if (iRet == 0)
                {
                    printLog(string.Format("ID{0}:コマンド送信成功/計測開始", id));
                }
            });
            // Same guard and register as the start command, but writes 0; only success is logged.
            _stopMeasureCommand = new RelayCommand<byte>(async id =>
            {
                if (!bravetoMnstbpControl.IsOpen)
                    return;
                if (TwlS01lcHandleViewModels.Count() == 0) return;
                int iRet = await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.START_MEASUREMNT, 1, new byte[] { 0x00 });
                if (iRet == 0)
                {
                    printLog(string.Format("ID{0}:コマンド送信成功/計測停止", id));
                }
            });
            // Writes the start value to each listed unit in list order and stops at the first
            // failure, so units after a failing one receive nothing. Every outcome up to that
            // point is logged.
            _startSendCommand = new RelayCommand<byte>(async id =>
            {
                if (!bravetoMnstbpControl.IsOpen)
                    return;
                if (TwlS01lcHandleViewModels.Count() == 0) return;
                int iRet = 0;
                foreach (TwlS01lcHandleViewModel vm in TwlS01lcHandleViewModels)
                {
                    iRet = await bravetoMnstbpControl.ForceDataRegister(vm.ID, Constants.DATA_REGISTER_ADDR.START_MEASUREMNT, 1, new byte[] { 0x01});
                    if (iRet == 0)
                    {
                        printLog(string.Format("ID{0}:コマンド送信成功/データ送信開始", vm.ID));
                    }
                    else
                    {
                        printLog(string.Format("ID{0}:コマンド送信失敗/データ送信開始", vm.ID));
                        break;
                    }
                }
            });


            // Closes any open port, opens the selected one, waits 300 ms, reboots the parent
            // device, waits another 300 ms, then reads the parent's channel, app ID and SID. The
            // delays space the reboot from the open and from the info read. getParentDeviceInfo is
            // async void, so the command finishes without waiting for its replies.
            _changePortCommand = new RelayCommand(async () =>
            {
                if (_selectedIndexPort == -1)
                    return;
                if (bravetoMnstbpControl.IsOpen)
                {
                    bravetoMnstbpControl.Close();
                    printLog(_portNameList[_selectedIndexPort] + "クローズ");
                }
                openComport();
                await Task.Delay(300);
                bravetoMnstbpControl.RebootParentDevice();
                await Task.Delay(300);
                getParentDeviceInfo();
            });

            // The same register write as stopMeasureCommand with the value 0, logged as a stop.
            _sendStopCommand = new RelayCommand<byte>(async id =>
            {
                if (!bravetoMnstbpControl.IsOpen)
                    return;
                if (_TwlS01lcHandleViewModels.Count == 0) return;
                int iRet = await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.START_MEASUREMNT, 1, new byte[] { 0 });
                if (iRet == 0)
                {
                    printLog(string.Format("ID{0}:コマンド送信成功/停止", id));
                }
            });
            // Sends the PC's current local time once to target 120, the ID the other commands here
            // use for all units. The single result is logged as success or failure for every unit.
            _sendTimeAdjustCommand = new RelayCommand(async () =>
             {
                 if (!bravetoMnstbpControl.IsOpen)
                     return;
                 if (_TwlS01lcHandleViewModels.Count == 0) return;
                 DateTime t = DateTime.Now;
                 int iRet = await send_time_adjust_command(120, t);
                 if (iRet == 0)
                 {
                     printLog("データレジスタ書き込み成功 ID={全機}");
                 }
                 else
                 {
                     printLog("データレジスタ書き込み失敗 ID={全機}");
                 }
             });

            _clearLogCommand = new RelayCommand(() =>
             {
                 StrLog = "";
             });
            // ID 120 empties the stored times and values of every listed unit and resets their
            // analysis data. Any other ID clears only that unit's two series. An unknown single ID
            // returns before anything is cleared or sent; otherwise the clear message goes out so
            // that listeners can react.
            _clearDataCommand = new RelayCommand<byte>((byte id) =>
             {
                 if (id == 120)
                 {
                     foreach (TwlS01lcHandleViewModel x in TwlS01lcHandleViewModels)
                     {
                         x.OADates.Clear();
                         x.Vals.Clear();
                         x.ResetAnalizingData();
                     }
                 }
                 else
                 {
                     TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.Where(p => p.ID == id).FirstOrDefault();
                     if (vm == null)
                         return;
                     vm.OADates.Clear();
                     vm.Vals.Clear();
                 }
                 Messenger.Default.Send(new ClearDataMessage(id));
             });
            // A single ID selects that unit and 120 selects all units, and NotWaitingCommandAck
            // stays false until each chosen unit has been handled. A unit without a BP is skipped.
            // Each remaining unit is validated and then written to its hold register, so one
            // unit's bad value does not stop the others from being sent.
            _sendSettingCommand = new RelayCommand<byte>(async id =>
             {
                 IEnumerable<TwlS01lcHandleViewModel> vms;
                 if (id != 120)
                     vms = _TwlS01lcHandleViewModels?.Where(p => p.ID == id);
                 else
                     vms = _TwlS01lcHandleViewModels;
                 if (vms == null)
                     return;

                 int iRet = 0;
                 NotWaitingCommandAck = false;
                 foreach (TwlS01lcHandleViewModel vm in vms)
                 {
                     if (vm.BP == null)
                         continue;
                     iRet = 0;

                     uint appid = vm.BP.Appid;
                     byte ch = vm.BP.ch;
                     byte hRetry = vm.BP.hRetry;
                     byte pwrTr = vm.BP.pwrTr;
                     byte dspslp = vm.BP.dspslp;
                     byte led = vm.BP.led;
                     byte ponrem = vm.BP.ponrem;
                     byte remslp = vm.BP.remslp;
                     byte cntrst = vm.BP.cntrst;
                     byte mode = vm.BP.mode;
                     byte tDiscardH = vm.BP.tDiscardH;
                     uint mRateH = vm.BP.mRateH;
                     uint tRateH = vm.BP.tRateH;
                     byte tDiscardL = vm.BP.tDiscardL;
                     uint mRateL = vm.BP.mRateL;
                     uint tRateL = vm.BP.tRateL;
                     byte sRetry = vm.BP.sRetry;
                     byte rcrlim = vm.BP.rcrlim;
                     string unit = vm.BP.Unit;
                     // Only the first failing check in this chain reports, so a unit with several
                     // bad fields shows one error per attempt and is skipped. For example, a
                     // channel of 15 fails here and the later checks are not reached.
                     if (appid < 0x00010001 || 0x7FFFFFFE < appid)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nアプリケーションID\n0x00010001～0x7FFFFFFEの間で設定", vm.ID)));
                         iRet = -1;
                     }
                     else if (ch < 1 || 14 < ch)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nチャネルは\n1～14の間で設定", vm.ID)));
                         iRet = -1;
                     }
                     else if (hRetry < 0 || 9 < hRetry)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\n無線機のリトライ回数", vm.ID)));
                         iRet = -1;
                     }
                     else if (pwrTr < 1 || 3 < pwrTr)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\n無線出力", vm.ID)));
                         iRet = -1;
                     }
                     else if (dspslp < 0 || 99 < dspslp)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\n画面スリープ時間", vm.ID)));
                         iRet = -1;
                     }
                     else if (led < 0 || 1 < led)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\n画面LED", vm.ID)));
                         iRet = -1;
                     }
                     else if (ponrem < 0 || 1 < ponrem)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nパワーオンリモート", vm.ID)));
                         iRet = -1;
                     }
                     else if (remslp < 0 || 99 < remslp)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nリモートスリープ", vm.ID)));
                         iRet = -1;
                     }
                     else if (cntrst < 0 || 15 < cntrst)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\n液晶コントラスト", vm.ID)));
                         iRet = -1;
                     }
                     else if (mode < 0 || 1 < mode)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\n計測モード", vm.ID)));
                         iRet = -1;
                     }
                     else if (tDiscardH < 0 || 255 < tDiscardH)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nハイモードデータ廃棄時間", vm.ID)));
                         iRet = -1;
                     }
                     else if (mRateH < 1 || 600 < mRateH)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nハイモードレートサンプリング間隔", vm.ID)));
                         iRet = -1;
                     }
                     else if (tRateH < 1 || 3600 < tRateH)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nハイモードレート送信間隔", vm.ID)));
                         iRet = -1;
                     }
                     else if (tDiscardL < 0 || 255 < tDiscardL)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nローモードデータ廃棄時間", vm.ID)));
                         iRet = -1;
                     }
                     else if (mRateL < 2 || 86400 < mRateL)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nローモードサンプリング間隔", vm.ID)));
                         iRet = -1;
                     }
                     else if (tRateL < 1 || 86400 < tRateL)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nローモード1回送信個数", vm.ID)));
                         iRet = -1;
                     }
                     else if (sRetry < 0 || 9 < sRetry)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nソフトウェアリトライ回数", vm.ID)));
                         iRet = -1;
                     }
                     else if (rcrlim < 1 || 9 < rcrlim)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\nリカバリー送信時の最大個数", vm.ID)));
                         iRet = -1;
                     }
                     else if (unit.Length > 8)
                     {
                         Messenger.Default.Send(new ErrorMessage(string.Format("ID{0}設定値エラー\n単位文字数", vm.ID)));
                         iRet = -1;
                     }

                     if (iRet < 0)
                     {
                         continue;
                     }
                     // The write starts at address 0 and leaves out the last 9 bytes of the hold
                     // register. That tail is the three 3-byte calibration readings, which
                     // read_hold_register_async decodes last and startCalibCommand writes on its
                     // own. The 45-byte payload below follows the same order
                     // read_hold_register_async uses.
                     byte addr_write = 0;
                     byte size_write = (byte)(Constants.SIZE_HOLD_REGISTER() - 9);
                     // offset and gain are sent as the four bytes BitConverter gives in machine
                     // byte order, which matches the BitConverter.ToSingle call on read.
                     byte[] offset_bytes = BitConverter.GetBytes(vm.BP.offset);
                     byte[] gain_bytes = BitConverter.GetBytes(vm.BP.gain);
                     // The unit text goes into a fixed 8-byte field that stays zero-padded.
                     // Validation has limited it to 8 characters and ASCII gives one byte per
                     // character, so the copy fits. For example, "kN" becomes 'k', 'N' and six
                     // zero bytes.
                     byte[] unit_byte = new byte[8];
                     byte[] unit_byte_tmp = Encoding.ASCII.GetBytes(vm.BP.Unit);
                     Array.Copy(unit_byte_tmp, unit_byte, unit_byte_tmp.Length);
                     // Multi-byte fields go low byte first. The app ID takes 4 bytes, mRateH 2,
                     // and tRateH, mRateL and tRateL 3 each, and the validated maximums (600,
                     // 3600, 86400) fit those widths. For example, tRateL 86400 = 0x015180 is sent
                     // as 0x80, 0x51, 0x01.
                     iRet = await bravetoMnstbpControl.PresetHoldRegister(vm.ID, addr_write, size_write, new byte[]
                                            {
                                              (byte)vm.BP.Appid,           (byte)(vm.BP.Appid >>   8), (byte)(vm.BP.Appid >> 16), (byte)(vm.BP.Appid >> 24),
                                              vm.ID,
                                              vm.BP.ch,
                                              vm.BP.hRetry,
                                              vm.BP.pwrTr,
                                              vm.BP.dspslp,
                                              vm.BP.led,
                                              vm.BP.ponrem,
                                              vm.BP.remslp,
                                              vm.BP.cntrst,
                                              vm.BP.mode,
                                              tDiscardH, (byte)mRateH, (byte)(mRateH >> 8), (byte)tRateH, (byte)(tRateH >>  8), (byte)(tRateH >> 16),
                                              tDiscardL, (byte)mRateL, (byte)(mRateL >> 8), (byte)(mRateL >> 16), (byte)tRateL, (byte)(tRateL >>  8),(byte)(tRateL >> 16),
                                              vm.BP.sRetry,
                                              vm.BP.rcrlim,
                                              //                                                                                                                                         設定値用ユーザオフセット,                                                                                                                                     設定値用ユーザゲイン,0123456 +  \0,
                                              offset_bytes[0],offset_bytes[1],offset_bytes[2],offset_bytes[3],                                                                               gain_bytes[0],gain_bytes[1],gain_bytes[2],gain_bytes[3],unit_byte[0],unit_byte[1],unit_byte[2],unit_byte[3],unit_byte[4],unit_byte[5],unit_byte[6],unit_byte[7]
                                            });
                     if (iRet == 0)
                     {
                         printLog(string.Format("コマンド送信成功:設定書き込み ID:{0}", id));
                     }
                     else
                     {
                         printLog(string.Format("コマンド送信成功:設定書き失敗 ID:{0}", id));
                     }
                 }
                 NotWaitingCommandAck = true;
             });

            // Creates the selected unit's calibration list on first use, then adds a blank row
            // through the application dispatcher so that the change happens on the UI thread.
            _addCalibDataLineCommand = new RelayCommand(() =>
            {
                if (_selectedTwlS01lcHandleViewModel == null)
                    return;
                if (_selectedTwlS01lcHandleViewModel.CalibDatas == null)
                {
                    _selectedTwlS01lcHandleViewModel.CalibDatas = new ObservableCollection<CalibData>();
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _selectedTwlS01lcHandleViewModel.CalibDatas.Add(new CalibData());
                });
            });
            // For the selected unit, writes 1 to AD_ON, then requests AD_VAL for that register's
            // content length. The two calls are awaited in that order.
            _getValCommand = new RelayCommand(async () =>
            {
                if (_selectedTwlS01lcHandleViewModel == null)
                    return;
                byte id = _selectedTwlS01lcHandleViewModel.ID;
                await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.AD_ON, 1, new byte[] { 0x01 });

                await bravetoMnstbpControl.ReadDataRegister(id, Constants.DATA_REGISTER_ADDR.AD_VAL, Constants.LEN_DATA_REGISTER_CONTENT.AD_VAL);
            });
            _sendCalibResultCommand = new RelayCommand(() =>
             {
             });
            // Serializes the whole unit list, not only the unit named by id, as indented JSON
            // without read-only properties, into a file whose name includes id. FileMode.Create
            // truncates an existing file, so the seek to the end lands at 0 and the file holds
            // only this snapshot.
            _saveNewCommand = new RelayCommand<byte>((byte id) =>
            {
                using (FileStream fs = File.Open("C:\\tmp\\" + "test" + id.ToString() + ".json", FileMode.Create))
                {
                    var options = new JsonSerializerOptions()
                    {
                        WriteIndented = true,
                        IgnoreReadOnlyProperties = true
                    };
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(_TwlS01lcHandleViewModels, options);
                    fs.Seek(0, SeekOrigin.End);
                    fs.Write(bytes, 0, bytes.Length);
                }
            });
            _loadCommand = new RelayCommand(() =>
             {
             });

            // Writes 1 to CLR_ADVAL_BUF. For 120 it does so for each listed unit in turn and logs
            // each outcome; unlike startSendCommand, it carries on after a failure.
            _clearBufferCommand = new RelayCommand<byte>(async id =>
            {
                if (id == 120)
                {
                    foreach (TwlS01lcHandleViewModel vm in TwlS01lcHandleViewModels)
                    {
                        int iRet = await bravetoMnstbpControl.ForceDataRegister(vm.ID, Constants.DATA_REGISTER_ADDR.CLR_ADVAL_BUF, 1, new byte[] { 0x01 });
                        if (iRet == 0)
                        {
                            printLog(string.Format("ID={0} データレジスタ書き込み成功:クリアバッファ", vm.ID));
                        }
                        else
                        {
                            printLog(string.Format("ID={0} データレジスタ書き込み失敗:クリアバッファ", vm.ID));
                        }
                    }
                }
                else
                {
                    int iRet = await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.CLR_ADVAL_BUF, 1, new byte[] { 0x01 });
                    if (iRet == 0)
                    {
                        printLog(string.Format("ID={0} データレジスタ書き込み成功:クリアバッファ", id));
                    }
                    else
                    {
                        printLog(string.Format("ID={0} データレジスタ書き込み失敗:クリアバッファ", id));
                    }
                }
            });
            // Under the shared lock, 120 empties the list and any other ID removes its row. For an
            // ID not in the list, FirstOrDefault gives null and Remove(null) finds nothing, so the
            // list is unchanged. The delete message is sent afterwards in every case.
            _clearChildCommand = new RelayCommand<byte>((byte id) =>
             {
                 lock (lockBoadParams)
                 {
                     if (id == 120)
                     {
                         TwlS01lcHandleViewModels.Clear();
                     }
                     else
                     {
                         TwlS01lcHandleViewModel vm = _TwlS01lcHandleViewModels.FirstOrDefault(p => p.ID == id);
                         _TwlS01lcHandleViewModels.Remove(vm);
                     }
                 }
                 Messenger.Default.Send(new DeleteChildMesssage(id));
             });
            // Toggle command. When the box is checked it starts a polling loop that runs until
            // cancelled; when the box is unchecked it cancels the stored source. For target 120,
            // each round first marks every listed unit as not remote, so only units that are heard
            // again are flagged remote.
            _continueRemoteWaitCommand = new RelayCommand<byte>(async id =>
             {
                 if (_isCheckedContinueRemoteWait)
                 {
                     thCancelTokenSrc1 = new CancellationTokenSource();
                     do
                     {
                         if (id == 120)
                         {
                             foreach (TwlS01lcHandleViewModel boad in _TwlS01lcHandleViewModels)
                             {
                                 boad.stat_remote = 0;
                             }
                         }
                       
                        // Up to three reads of DUMMY_DATA, 500 ms apart, stopping at the first
                        // zero status. A round in which every read fails therefore spends 1.5 s in
                        // delays before the long wait.
                        for (int i=0;i < 3;i++)
                        {
                            var result = await bravetoMnstbpControl.ReadDataRegister(id, Constants.DATA_REGISTER_ADDR.DUMMY_DATA, 1);
                            if (result.Item1 == 0)
                            {
                                break;

                            }
                            await Task.Delay(500);
                        }
                        // Cancellation is checked only after this 6 s wait, so unchecking takes
                        // effect at the end of the current round, not at once.
                        await Task.Delay(6000);

                    } while (!thCancelTokenSrc1.IsCancellationRequested); 
                 }
                 else
                 {
                     thCancelTokenSrc1?.Cancel();
                 }
             });
            // For 120, copies the checkbox into every unit's NextEnterRemote and reserves or
            // cancels on the controller to match. For one ID, the value already in that unit's
            // NextEnterRemote decides, and an unlisted ID does nothing. The controller calls are
            // not awaited.
            _reserveEntRemoteWaitCommand = new RelayCommand<byte>(async id =>
             {
                 if (_TwlS01lcHandleViewModels == null)
                     return;
                 if (id == 120)
                 {
                     foreach (TwlS01lcHandleViewModel vm in _TwlS01lcHandleViewModels)
                     {
                         vm.NextEnterRemote = _isCheckedReserveEntRemoteWait;
                         if (_isCheckedReserveEntRemoteWait)
                         {
                             bravetoMnstbpControl.ReserveNextEnterRemote(vm.ID);
                         }
                         else
                         {
                             bravetoMnstbpControl.CancelReserveNextEnterRemote(vm.ID);
                         }
                     }
                 }
                 else
                 {
                     TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.Where(q => q.ID == id).FirstOrDefault();
                     if (vm == null)
                     {
                         return;
                     }
                     if (vm.NextEnterRemote)
                     {
                         bravetoMnstbpControl.ReserveNextEnterRemote(id);
                     }
                     else
                     {
                         bravetoMnstbpControl.CancelReserveNextEnterRemote(id);
                     }
                 }
             });
            // Same pattern as the remote-wait reservation, but for stopping low-rate measurement,
            // driven by the checkbox for 120 and by the unit's NextStop for a single ID.
            _reserveStopCommand = new RelayCommand<byte>(async id =>
            {
                if (_TwlS01lcHandleViewModels == null)
                    return;
                if (id == 120)
                {
                    foreach (TwlS01lcHandleViewModel vm in _TwlS01lcHandleViewModels)
                    {
                        vm.NextStop = _isCheckedReserveStop;
                        if (_isCheckedReserveStop)
                        {
                            bravetoMnstbpControl.ReserveStopLowRateMeasurement(vm.ID);
                        }
                        else
                        {
                            bravetoMnstbpControl.CancelReserveStopLowRateMeasurement(vm.ID);
                        }
                    }
                }
                else
                {
                    TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.Where(q => q.ID == id).FirstOrDefault();
                    if (vm == null)
                    {
                        return;
                    }
                    if (vm.NextStop)
                    {
                        bravetoMnstbpControl.ReserveStopLowRateMeasurement(id);
                    }
                    else
                    {
                        bravetoMnstbpControl.CancelReserveStopLowRateMeasurement(id);
                    }
                }
            });
            // Marks units as not remote and sends each a one-byte read of data register 0 in turn,
            // keeping NotWaitingCommandAck false for the whole sequence; 120 walks every listed
            // unit. The reply is not applied here, and stat_remote returns to 1 only through the
            // data-arrived handler. An unlisted single ID restores the flag and returns.
            _getStateCommand = new RelayCommand<byte>(async id =>
            {
                thCancelTokenSrc1 = new CancellationTokenSource();
                NotWaitingCommandAck = false;
                if (id == 120)
                {
                    foreach (TwlS01lcHandleViewModel boad in _TwlS01lcHandleViewModels)
                    {
                        boad.stat_remote = 0;
                        if (boad != null)
                            boad.stat_remote = 0;
                        var result = await bravetoMnstbpControl.ReadDataRegister(boad.ID, 0, 1);
                        if (result.Item1 == 0)
                        {
                            TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.Where(q => q.ID == boad.ID).FirstOrDefault();
                        }
                    }
                }
                else
                {
                    TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.Where(q => q.ID == id).FirstOrDefault();
                    if (vm == null)
                    {
                        NotWaitingCommandAck = true;
                        return;
                    }

                    vm.stat_remote = 0;
                    var result = await bravetoMnstbpControl.ReadDataRegister(id, 0, 1);
                }
                NotWaitingCommandAck = true;
            });
            // Delegates to read_hold_register_async, which refuses 120 and fills the unit's BP
            // from its hold register.
            _getSettingCommand = new RelayCommand<byte>(async id =>
            {
                await read_hold_register_async(id);

            });

            // Writes 1 to the REBOOT data register of the given ID; no outcome is logged.
            _rebootCommand = new RelayCommand<byte>(async id =>
            {
                await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.REBOOT, 1, new byte[] { 0x01 });
            });

            // Asks the view for a new file name through a messenger message. The callback stores
            // the answer in locals that are read right after Send, so the receiver must call it
            // before Send returns, as a modal dialog does. When confirmed, an empty file is
            // created; attaching it to a unit is done by the select command.
            _createSaveSamplingDataFile = new RelayCommand<byte>((byte id) =>
            {
                TwlS01lcHandleViewModel vm = _TwlS01lcHandleViewModels.FirstOrDefault(p => p.ID == id);
                if (vm == null)
                    return;

                bool flg = false;
                string fileName = null;
                Messenger.Default.Send(new CreateNewFileDialogMessage((_flg, _fileName) =>
                {
                    flg = _flg;
                    fileName = _fileName;
                }));
                if (flg)
                {
                    if (fileName != null)
                    {
                        File.Create(fileName).Close();
                    }
                }
            });
            // Same dialog pattern as the create command. A confirmed, non-null name becomes the
            // unit's SaveSamplingDataFilePath.
            _selectSaveSamplingDataFile = new RelayCommand<byte>((byte id) =>
            {
                TwlS01lcHandleViewModel vm = _TwlS01lcHandleViewModels.FirstOrDefault(p => p.ID == id);
                if (vm == null)
                    return;

                bool flg = false;
                string fileName = null;
                Messenger.Default.Send(new SelectFileDialogMessage((_flg, _fileName) =>
                {
                    flg = _flg;
                    fileName = _fileName;
                }));
                if (flg)
                {
                    if (fileName != null)
                    {
                        TwlS01lcHandleViewModel tmpCH = TwlS01lcHandleViewModels.Where(q => q.ID == id).FirstOrDefault();
                        if (tmpCH != null)
                        {
                            tmpCH.SaveSamplingDataFilePath = fileName;
                        }
                    }
                }
            });
            // Sets the unit's sampling-data file path to null; an unlisted ID does nothing.
            _deselectSaveSamplingDataFile = new RelayCommand<byte>((byte id) =>
            {
                TwlS01lcHandleViewModel tmpCH = TwlS01lcHandleViewModels.Where(q => q.ID == id).FirstOrDefault();
                if (tmpCH != null)
                {
                    tmpCH.SaveSamplingDataFilePath = null;
                }
            });
            // Sets the channel first, then the app ID. Only a -1 return is treated as an error: it
            // shows that field's range message and stops, so the app ID is not sent when the
            // channel is rejected.
            _setParentSettingCommand = new RelayCommand(async () =>
            {
                int ret = await bravetoMnstbpControl.SetChannelOfParentDevice(_ChParent);
                if (ret == -1)
                {
                    Messenger.Default.Send(new ErrorMessage("チャネルの設定値は1～13です."));
                    return;
                }
                ret = await bravetoMnstbpControl.SetAppIdOfParentDevice(_AppIDParent);
                if (ret == -1)
                {
                    Messenger.Default.Send(new ErrorMessage("上位16bit,下位16ビットそれぞれが1～0x7FFFの範囲になるようにしてください."));
                    return;
                }
            });

            _saveSettingRebootParentCommand = new RelayCommand(async () =>
            {
                bravetoMnstbpControl.SaveRebootParentDevice();
            });
            _rebootParentDeviceCommand = new RelayCommand(() =>
            {
                bravetoMnstbpControl.RebootParentDevice();
            });
            _resetRebootParentCommand = new RelayCommand(() =>
            {
                bravetoMnstbpControl.ResetRebootParentDevice();
            });
            _getParentSettingCommand = new RelayCommand(() =>
            {
                getParentDeviceInfo();
            });
            // Updates ChParent only when the reply status is 0 and leaves the previous value
            // otherwise.
            _getParentChCommand = new RelayCommand(async () =>
            {
                var ret = await bravetoMnstbpControl.GetChannelOfParentDevice();
                if (ret.Item1 == 0)
                {
                    ChParent = ret.Item2;
                }
            });
            // A return of 15 is reported as a channel-range error and any other nonzero value as a
            // general failure; 0 shows nothing.
            _setParentChCommand = new RelayCommand(async () =>
            {
                int ret = await setParentCh(_ChParent);
                if (ret != 0)
                {
                    if (ret == 15)
                    {
                        Messenger.Default.Send(new ErrorMessage("チャネルの設定値は1～14です."));
                    }
                    else
                    {
                        Messenger.Default.Send(new ErrorMessage("親機チャネル設定失敗."));
                    }
                }
            });
            _getParentAppIDCommand = new RelayCommand(() =>
            {
                getParentAppID();
            });
            _setParentAppIDCommand = new RelayCommand(() =>
            {
                setParentAppID();
            });

            // Three-point calibration for one listed unit. For 0, -3 and +3 mV/V in turn, it asks
            // the operator to set the calibrator, starts an averaged AD conversion, polls until
            // the value is ready, and stores the 24-bit reading in RawDataZero, RawDataNeg3 or
            // RawDataPos3. It then offers to write the readings and to reboot the unit. A declined
            // prompt or a failed register access ends it.
            _startCalibCommand = new RelayCommand<byte>(async id =>
            {
                TwlS01lcHandleViewModel vm = _TwlS01lcHandleViewModels.Where(p => p.ID == id).FirstOrDefault();
                if (vm == null)
                {
                    Messenger.Default.Send(new ErrorMessage("キャリブレーションを行う子機を選択してください."));
                    return;
                }
                thCancelTokenSrc2 = new CancellationTokenSource();
                bool _fg = false;
                int[] voltages = { 0, -3, 3 };
                int iRet;
                for (int i = 0; i < 3; i++)
                {
                    // _fg is read right after Send, so the confirm dialog's callback has to run
                    // before Send returns.
                    Messenger.Default.Send(new ConfirmMessage("キャリブレータのダイヤルを" + voltages[i].ToString() + " mV/V\nにセット後、\nOKを押下してください.", true, (fg) =>
                    {
                        _fg = fg;
                    }));
                    if (_fg == false)
                        return;
                    byte discard_times = 100;
                    byte average_times = 7;
                    if (thCancelTokenSrc2.IsCancellationRequested)
                        return;
                    // Writes three bytes from AD_ON: 1, then discard_times (100) and average_times
                    // (7).
                    iRet = await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.AD_ON, 3, new byte[] { 0x01, discard_times, average_times });
                    if (iRet != 0)
                    {
                        Messenger.Default.Send(new ErrorMessage("キャリブレーションが\n失敗しました."));
                        return;
                    }
                    // Initial wait before polling: (int)(100 / 80.0 * 1000) = 1250 ms plus (1 <<
                    // 7) * 100 = 12800 ms, 14050 ms in all. Changing discard_times or
                    // average_times changes this wait accordingly.
                    await Task.Delay((int)(discard_times / 80.0f * 1000.0f) + (1 << average_times) * 100);
                    // 結果はResultStatへ.ResultStat==1であれば結果を読み出す.
                    while (true)
                    {
                        // Reads four bytes from AD_VAL_READY: byte 0 is the ready flag and bytes
                        // 1–3 are the reading, low byte first. When the value is not ready it
                        // waits 1 s and reads again, with no limit other than cancellation.
                        Tuple<int, byte[]> result = await bravetoMnstbpControl.ReadDataRegister(id, Constants.DATA_REGISTER_ADDR.AD_VAL_READY, 4);
                        if (result.Item1 != 0)
                        {
                            Messenger.Default.Send(new ErrorMessage("キャリブレーションが\n失敗しました."));
                            return;
                        }
                        if (result.Item2[0] == 1)
                        {
                            // Assembles the 24-bit reading and sign-extends values above 0x7FFFFF
                            // as 24-bit two's complement. For example, bytes 0x00, 0x00, 0xFF give
                            // 0xFF0000; ~ and the mask give 0x00FFFF, +1 gives 0x010000, and
                            // negating gives -65536.
                            int val = result.Item2[3];
                            val <<= 8;
                            val |= result.Item2[2];
                            val <<= 8;
                            val |= result.Item2[1];
                            if (val > 0x7FFFFF)
                            {
                                val = ~val;
                                val &= 0xFFFFFF;
                                val += 1;
                                val *= -1;
                            }
                            if (i == 0)
                            {
                                vm.BP.RawDataZero = val;
                            }
                            else if (i == 1)
                            {
                                vm.BP.RawDataNeg3 = val;
                            }
                            else if (i == 2)
                            {
                                vm.BP.RawDataPos3 = val;
                            }
                            break;
                        }
                        await Task.Delay(1000);
                        if (thCancelTokenSrc2.IsCancellationRequested)
                            return;
                    }
                }
                // Asked only after all three readings are taken. The readings stay in BP even if
                // the user declines the write.
                Messenger.Default.Send(new ConfirmMessage("キャリブレーションの結果を書き込みますか?", true, (fg) =>
                {
                    _fg = fg;
                }));
                if (_fg == false)
                    return;
                // Sends the low three bytes of each int, in BitConverter's machine order, as 9
                // bytes starting at RAW_DATA_ZERO, in the 3-byte layout read_hold_register_async
                // decodes. For example, -65536 (0xFFFF0000) goes as 0x00, 0x00, 0xFF.
                byte[] rawDataZeroBytes = BitConverter.GetBytes(vm.BP.RawDataZero);
                byte[] rawDataNeg3 = BitConverter.GetBytes(vm.BP.RawDataNeg3);
                byte[] rawDataPos3 = BitConverter.GetBytes(vm.BP.RawDataPos3);


                int ret = await bravetoMnstbpControl.PresetHoldRegister(id, Constants.HOLD_REGISTER_ADDR.RAW_DATA_ZERO, 9, new byte[] { rawDataZeroBytes[0], rawDataZeroBytes[1], rawDataZeroBytes[2],
                                                                                                 rawDataNeg3[0] , rawDataNeg3[1]  , rawDataNeg3[2] ,
                                                                                                 rawDataPos3[0] , rawDataPos3[1]  , rawDataPos3[2] });
                if (ret == 0)
                {
                    Messenger.Default.Send(new ConfirmMessage("書き込み成功.", false, null));

                }
                else
                {
                    Messenger.Default.Send(new ConfirmMessage("書き込み失敗.", false, null));
                }
                // The reboot prompt follows whether the write succeeded or not; confirming it
                // writes 1 to REBOOT.
                Messenger.Default.Send(new ConfirmMessage("再起動しますか?", true, (fg) =>
                {
                    _fg = fg;

                }));
                if (_fg == false)
                    return;

                iRet = await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.REBOOT, 1, new byte[] { 0x01 });
                if (iRet != 0)
                {
                    Messenger.Default.Send(new ErrorMessage("再起動\n失敗しました."));
                    return;
                }
            });
            // Only requests cancellation. A calibration waiting on a dialog or a register access
            // stops at its next check.
            _stopCalibCommand = new RelayCommand(() =>
            {
                thCancelTokenSrc2?.Cancel();
            });
        }

        /// <summary>
        /// Reads the full hold register of one unit and decodes it into that unit's BP, creating
        /// the BP if needed. ID 120 and an unlisted unit return -1; a failed read is logged and
        /// still returns 0. Fields are decoded in the order sendSettingCommand writes them, low
        /// byte first, followed by three 24-bit calibration readings.
        /// </summary>
        private async Task<int> read_hold_register_async(byte id)
        {
            if (id == 120)
            {
                return -1;
            }
            Tuple<int, byte[]> result = await bravetoMnstbpControl.ReadHoldRegister(id, 0, Constants.SIZE_HOLD_REGISTER());
            if (result.Item1 == 0)
            {
                printLog(string.Format("保持レジスタ読み出し成功 ID:{0}", id));
                byte[] holdRegister = result.Item2;
                TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.Where(q => q.ID == id).FirstOrDefault();
                if (vm == null)
                {
                    return -1;
                }
                if (vm.BP == null)
                    vm.BP = new BoadParam();
                int p = 0;
                // The app ID is built from four bytes, with the most significant byte last. For
                // example, bytes 0x01, 0x00, 0x02, 0x00 give 0x00020001.
                UInt32 appID = holdRegister[p + 3]; appID <<= 8;
                appID |= holdRegister[p + 2]; appID <<= 8;
                appID |= holdRegister[p + 1]; appID <<= 8;
                appID |= holdRegister[p + 0];
                vm.BP.Appid = appID;
                p += 4;
                // The unit's ID is replaced by the ID stored in its hold register.
                vm.ID = holdRegister[p++];
                vm.BP.ch = holdRegister[p++];
                vm.BP.hRetry = holdRegister[p++];
                vm.BP.pwrTr = holdRegister[p++];
                vm.BP.dspslp = holdRegister[p++];
                vm.BP.led = holdRegister[p++];
                vm.BP.ponrem = holdRegister[p++];
                vm.BP.remslp = holdRegister[p++];
                vm.BP.cntrst = holdRegister[p++];
                vm.BP.mode = holdRegister[p++];
                vm.BP.tDiscardH = holdRegister[p++];
                // mRateH is two bytes; tRateH, mRateL and tRateL are three each. For example,
                // 0x10, 0x0E, 0x00 for tRateH give 0x000E10 = 3600.
                UInt32 mRateH = holdRegister[p + 1]; mRateH <<= 8;
                mRateH |= holdRegister[p + 0];
                vm.BP.mRateH = mRateH;
                p += 2;

                UInt32 tRateH = holdRegister[p + 2]; tRateH <<= 8;
                tRateH |= holdRegister[p + 1]; tRateH <<= 8;
                tRateH |= holdRegister[p + 0];
                vm.BP.tRateH = tRateH;
                p += 3;
                vm.BP.tDiscardL = holdRegister[p++];
                UInt32 mRateL = holdRegister[p + 2]; mRateL <<= 8;
                mRateL |= holdRegister[p + 1]; mRateL <<= 8;
                mRateL |= holdRegister[p + 0];
                vm.BP.mRateL = mRateL;
                p += 3;
                UInt32 tRateL = holdRegister[p + 2]; tRateL <<= 8;
                tRateL |= holdRegister[p + 1]; tRateL <<= 8;
                tRateL |= holdRegister[p + 0];
                vm.BP.tRateL = tRateL;
                p += 3;
                vm.BP.sRetry = holdRegister[p++];
                vm.BP.rcrlim = holdRegister[p++];
                // offset and gain are 4-byte floats read in machine byte order, matching the
                // BitConverter.GetBytes calls in sendSettingCommand.
                vm.BP.offset = BitConverter.ToSingle(holdRegister, p);
                p += 4;
                vm.BP.gain = BitConverter.ToSingle(holdRegister, p);
                p += 4;
                // The unit is taken as eight raw byte characters, so the zero padding stays in the
                // string; "kN" comes back with six trailing NUL characters.
                string unit = "";
                for (int i = 0; i < 8; i++)
                {
                    unit += (char)holdRegister[p++];
                }
                vm.BP.Unit = unit;
                // The three calibration readings are 24-bit two's complement, sign-extended as in
                // the calibration command. For example, 0xFF, 0xFF, 0xFF give 0xFFFFFF; ~ and the
                // mask give 0, +1 gives 1, and negating gives -1.
                int val = holdRegister[p + 2]; val <<= 8; val |= holdRegister[p + 1]; val <<= 8; val |= holdRegister[p + 0]; p += 3;
                if (val > 0x7FFFFF)
                {
                    val = ~val;
                    val &= 0xFFFFFF;
                    val += 1;
                    val *= -1;
                }
                vm.BP.RawDataZero = val;
                val = holdRegister[p + 2]; val <<= 8; val |= holdRegister[p + 1]; val <<= 8; val |= holdRegister[p + 0]; p += 3;
                if (val > 0x7FFFFF)
                {
                    val = ~val;
                    val &= 0xFFFFFF;
                    val += 1;
                    val *= -1;
                }
                vm.BP.RawDataNeg3 = val;
                val = holdRegister[p + 2]; val <<= 8; val |= holdRegister[p + 1]; val <<= 8; val |= holdRegister[p + 0]; p += 3;
                if (val > 0x7FFFFF)
                {
                    val = ~val;
                    val &= 0xFFFFFF;
                    val += 1;
                    val *= -1;
                }
                vm.BP.RawDataPos3 = val;

            }
            else
            {
                printLog(string.Format("保持レジスタ読み出し失敗 ID:{0}", id));
            }
            return 0;
        }

        /// <summary>
        /// Values for an unlisted ID are dropped. For a known unit, each timestamped value is
        /// appended, and after each one a redraw message is sent for the currently selected unit,
        /// so a batch of n values sends n messages even when another unit is selected.
        /// </summary>
        private void BravetoMnstbpControl_OnADValBufferDataArrived(ADValBufferDataRecievedEventArgs args)
        {
            byte id = args.ID;
            List<TimeStampedADVal> vals = args.TimeStampedADVals;
            TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.Where(q => q.ID == id).FirstOrDefault();
            if (vm == null)
                return;
            foreach (TimeStampedADVal val in vals)
            {
                vm.AddVal(val.Dt, val.ADVal);

                Messenger.Default.Send(new DrawGraphMessage() { twlS01lcHandleViewModel = SelectedTwlS01lcHandleViewModel });
            }
        }

        /// <summary>
        /// IDs outside 1–99 are ignored. An unseen ID gets a new row, added under the shared lock.
        /// If nothing is selected, the first listed unit is selected. Every accepted arrival stores
        /// the link quality and sets stat_remote to 1, which restores the flag that the search,
        /// state and wait commands reset to 0.
        /// </summary>
        private void BravetoMnstbpControl_OnDataArrivedFromChildUnit(DataArrivedFromChildUnitEventArgs args)
        {
            if (args.ID < 1 || 99 < args.ID)
            { }
            else
            {
                TwlS01lcHandleViewModel vm = TwlS01lcHandleViewModels.Where(q => q.ID == args.ID).FirstOrDefault();
                if (vm == null)
                {
                    vm = new TwlS01lcHandleViewModel { ID = args.ID };
                    lock (lockBoadParams)
                    {
                        TwlS01lcHandleViewModels.Add(vm);
                    }
                    // Not awaited, so this handler returns before BP is filled. The returned
                    // task's result is not observed here.
                    read_hold_register_async(args.ID);

                }
                if (SelectedTwlS01lcHandleViewModel == null)
                {
                    //何もないよりだれかいたほうが良さそう
                    SelectedTwlS01lcHandleViewModel = TwlS01lcHandleViewModels.First();
                }
                vm.LQI = args.LQI;
                vm.stat_remote = 1;
            }
        }


        private void saveResetParentSetting()
        {
            bravetoMnstbpControl.SaveRebootParentDevice();
        }

        /// <summary>
        /// Updates AppIDParent only on a zero status. Because it is async void, callers cannot
        /// await it.
        /// </summary>
        private async void getParentAppID()
        {
            Tuple<int, UInt32> ret = await bravetoMnstbpControl.GetAppIdOfParentDevice();
            if (ret.Item1 == 0)
            {
                AppIDParent = ret.Item2;
            }
        }
        private async Task<int> setParentAppID()
        {
            return await bravetoMnstbpControl.SetAppIdOfParentDevice(_AppIDParent);
        }
        private async Task<int> setParentCh(byte ch)
        {
            return await bravetoMnstbpControl.SetChannelOfParentDevice(_ChParent);
        }

        /// <summary>
        /// Writes eight bytes from TIME_REGISTER_SET: 1, then the year's low and high bytes, month,
        /// day, hour, minute and second. For example, a year value of 0x07E8 goes as 0xE8 then
        /// 0x07.
        /// </summary>
        private async Task<int> send_time_adjust_command(byte id, DateTime t)
        {
            return await bravetoMnstbpControl.ForceDataRegister(id, Constants.DATA_REGISTER_ADDR.TIME_REGISTER_SET, 8, new byte[]
            {
                0x01,
                (byte)(t.Year & 0xFF), (byte)(t.Year >> 8),
                (byte)t.Month,
                (byte)t.Day,
                (byte)t.Hour,
                (byte)t.Minute,
                (byte)t.Second
            });
        }

        /// <summary>
        /// Closes the port when the object is finalized. That timing depends on the garbage
        /// collector, and the finalizer runs on the finalizer thread.
        /// </summary>
        ~MainViewModel()
        {
            if (bravetoMnstbpControl.IsOpen)
            {
                bravetoMnstbpControl.Close();
            }
        }
        /// <summary>
        /// Replaces PortNameList with a fresh collection of the current port names.
        /// SelectedIndexPort is not changed here.
        /// </summary>
        private void scanCOMPort()
        {
            string[] pa = System.IO.Ports.SerialPort.GetPortNames();
            PortNameList = new ObservableCollection<string>();
            foreach (string p in pa)
            {
                PortNameList.Add(p);
            }
        }


        /// <summary>
        /// Closes any open port, then opens the name at SelectedIndexPort. An index of -1 or an
        /// empty list leaves the port closed. A zero return from Open counts as success and sets
        /// NotWaitingCommandAck to true again.
        /// </summary>
        private void openComport()
        {
            if (bravetoMnstbpControl.IsOpen)
            {
                bravetoMnstbpControl.Close();
            }
            if (_selectedIndexPort == -1)
                return;
            if (_portNameList.Count < 1)
                return;
            string port_name = _portNameList[_selectedIndexPort];
            int iRet = bravetoMnstbpControl.Open(port_name);
            if (iRet == 0)
            {
                printLog(port_name + "オープン成功");
                NotWaitingCommandAck = true;
            }
            else
            {
                printLog(port_name + "オープン失敗");
            }
        }

        /// <summary>
        /// Prepends a line stamped yy/MM/dd HH:mm:ss, so the newest entry is first. The whole
        /// string is rebuilt on each call, so the cost grows with the log's length.
        /// </summary>
        private void printLog(string str)
        {
            StrLog = System.DateTime.Now.ToString("yy/MM/dd HH:mm:ss") + " " + str + "\n" + StrLog;
        }

        /// <summary>
        /// Needs an open port. Reads the channel, then the app ID, applying each only on a zero
        /// status, and finally takes the SID as the controller returns it.
        /// </summary>
        private async void getParentDeviceInfo()
        {
            if (!bravetoMnstbpControl.IsOpen)
                return;
            Tuple<int, byte> ret = await bravetoMnstbpControl.GetChannelOfParentDevice();
            if (ret.Item1 == 0)
            {
                ChParent = ret.Item2;
            }
            Tuple<int, uint> ret2 = await bravetoMnstbpControl.GetAppIdOfParentDevice();
            if (ret2.Item1 == 0)
            {
                AppIDParent = ret2.Item2;
            }
            SIDParent = bravetoMnstbpControl.GetSidOfParentDevice();
        }

        /// <summary>
        /// Runs func directly when called on the UI thread. Otherwise it invokes func synchronously
        /// on the dispatcher, followed by DoEvents. When there is no application dispatcher, it
        /// does nothing.
        /// </summary>
        private void executeDispacherContext(Action func)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;
            if (dispatcher.CheckAccess())
            {
                func();
            }
            else
            {
                dispatcher.Invoke(() => { func(); DoEvents(); });
            }
        }

        /// <summary>
        /// Pushes a nested dispatcher frame that ends when a Background-priority callback runs.
        /// Work already queued at higher priority, such as rendering and input, is processed before
        /// the frame exits.
        /// </summary>
        private void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();

            DispatcherOperationCallback callback = new DispatcherOperationCallback(obj =>
            {
                ((DispatcherFrame)obj).Continue = false;
                return null;
            });

            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, callback, frame);

            Dispatcher.PushFrame(frame);
        }
    }
}
