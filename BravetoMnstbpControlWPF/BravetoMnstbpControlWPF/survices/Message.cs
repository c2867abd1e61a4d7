/*
 * Payload classes passed between view models and views. Dialog requests carry text and a callback
 * for the answer; notifications carry a device id, a sample or a TwlS01lcHandleViewModel. Each
 * class only stores its constructor arguments in public fields or properties, so what happens on
 * receipt is up to the handler.
 */
using System;
using BravetoMnstbpControlWPF.Model;

namespace BravetoMnstbpControlWPF.survices
{
    /// <summary>
    /// 確認メッセージ
    /// </summary>
    public class ConfirmMessage
    {
        public string DialogMessage;
        public bool ConfirmFlg;
        public ConfirmMessageCallbackHandler Callback;
        public ConfirmMessage(string msg, bool confirmFlg, ConfirmMessageCallbackHandler callback) =>
            (DialogMessage, ConfirmFlg, Callback) = (msg, confirmFlg, callback);
        /// <summary>
        /// This nested delegate is a separate type from AlartMessage's delegate of the same shape.
        /// An instance of one cannot be assigned to the other's Callback without wrapping, though a
        /// method group converts to either.
        /// </summary>
        public delegate void ConfirmMessageCallbackHandler(bool checkFlg);
    }
    /// <summary>
    /// Receives the path chosen in the directory dialog.
    /// </summary>
    public delegate void DirectoryDialogMessageCallbackHandler(string filePath);

    /// <summary>
    /// ディレクトリ選択ダイアログ
    /// </summary>
    public class DirectoryDialogMessage
    {
        public string DialogMessage;
        public string InitialDirPath;
        public DirectoryDialogMessageCallbackHandler Callback;
        public DirectoryDialogMessage(string dialogMessage, string initialDirPath, DirectoryDialogMessageCallbackHandler callback)
            => (DialogMessage, InitialDirPath, Callback) = (dialogMessage, initialDirPath, callback);
    }
    /// <summary>
    /// Has no constructor, so the view model is set through the property, for example with an
    /// object initializer.
    /// </summary>
    public class DrawGraphMessage
    {
        public TwlS01lcHandleViewModel twlS01lcHandleViewModel { get; set; }

    }

    /// <summary>
    /// 警告メッセージ
    /// </summary>
    public class AlartMessage
    {
        public string DialogMessage;
        public bool ConfirmFlg;
        public ConfirmMessageCallbackHandler Callback;
        public AlartMessage(string msg, bool confirmFlg, ConfirmMessageCallbackHandler callback) =>
            (DialogMessage, ConfirmFlg, Callback) = (msg, confirmFlg, callback);
        public delegate void ConfirmMessageCallbackHandler(bool checkFlg);
    }

    /// <summary>
    /// エラーメッセージ
    /// </summary>
    public class ErrorMessage
    {
        public string DialogMessage;
        /// <summary>
        /// A single parenthesized target is a plain assignment, not a tuple.
        /// </summary>
        public ErrorMessage(string msg) => (DialogMessage) = (msg);
    }


    /// <summary>
    /// Save As デバイス設定値用　Response
    /// </summary>
    public class CreateNewFileDialogMessage
    {
        public Action<bool, string> Callback;
        public CreateNewFileDialogMessage(Action<bool, string> callback) => (Callback) = (callback);
    }

    /// <summary>
    /// Open　デバイス設定値用　Response
    /// </summary>
    public class SelectFileDialogMessage
    {
        public Action<bool, string> Callback;
        public SelectFileDialogMessage(Action<bool, string> callback) => (Callback) = (callback);
    }

    /// <summary>
    /// Measured value
    /// </summary>
    public class MeasuredValMessage
    {
        public byte ID;
        public DateTime T;
        public float Val;
        public MeasuredValMessage(byte id, DateTime t, float val) => (ID, T, Val) = (id, t, val);
    }

    /// <summary>
    /// Add Child unit
    /// </summary>
    public class AddChildMesssage
    {
        /// <summary>
        /// Carries a reference to the view model, so the receiver works on the same instance, not a
        /// copy.
        /// </summary>
        public TwlS01lcHandleViewModel CU;
        public AddChildMesssage(TwlS01lcHandleViewModel cu) => (CU) = (cu);
    }

    /// <summary>
    /// Delete child unit by id
    /// </summary>
    public class DeleteChildMesssage
    {
        /// <summary>
        /// Identifies the target unit only by a byte id, the same type as
        /// TwlS01lcHandleViewModel.ID.
        /// </summary>
        public byte ID;
        public DeleteChildMesssage(byte id) => (ID) = (id);
    }

    /// <summary>
    /// Clear data by id
    /// </summary>
    public class ClearDataMessage
    {
        public byte ID;
        public ClearDataMessage(byte id) => (ID) = (id);
    }
}
