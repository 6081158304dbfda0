/*
 * Keeps one cursor set for USB devices and one for serial devices, each loaded from eight PNG
 * images in a Resource folder beside the running assembly, and uses a set to replace the
 * system-wide cursor. GetInstance creates each set lazily, and the constructor builds its cursors
 * at once through CreateCursor. CreateCursor rebuilds the set only when the registry root value
 * for that device type has RightClickEffect on. ChangeNormalCursor then points all thirteen system
 * cursor slots at one chosen image, or restores the default handles held in static fields. The
 * cursorInitialized flag links the two calls: a change is refused until the last build fully
 * succeeded.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GlobalCommon.GlobalFunction;
using GlobalCommon.Win32Rap;

namespace TPManager

{
    #region Right Click Cursor
    /// <summary>
    /// Right click cursor manager.
    /// </summary>
    public sealed class CursorManager
    {
        #region Private constant Propaties
        /// <summary>
        /// Cursor resource relative path
        /// </summary>
        readonly string[] CursorPath = new string[] { "1.PNG", "2.PNG", "3.PNG", "4.PNG", "5.PNG", "6.PNG", "7.PNG", "8.PNG" };
        /// <summary>
        /// Default handles are captured once, before any instance replaces the system set, and are
        /// what index 0 puts back for both instances.
        /// </summary>
        static readonly IntPtr Def_NORMAL      = W32Function.LoadCursor((uint)SysCursors.OCR_NORMAL);      /* Normal select              */
        static readonly IntPtr Def_IBEAM       = W32Function.LoadCursor((uint)SysCursors.OCR_IBEAM);       /* I beam                     */
        static readonly IntPtr Def_WAIT        = W32Function.LoadCursor((uint)SysCursors.OCR_WAIT);        /* Wait                       */
        static readonly IntPtr Def_CROSS       = W32Function.LoadCursor((uint)SysCursors.OCR_CROSS);       /* Cross hair                 */
        static readonly IntPtr Def_UP          = W32Function.LoadCursor((uint)SysCursors.OCR_UP);          /* UP arrow                   */
        static readonly IntPtr Def_SIZENWSE    = W32Function.LoadCursor((uint)SysCursors.OCR_SIZENWSE);    /* Size NW SE                 */
        static readonly IntPtr Def_SIZENESW    = W32Function.LoadCursor((uint)SysCursors.OCR_SIZENESW);    /* Size NE SW                 */
        static readonly IntPtr Def_SIZEWE      = W32Function.LoadCursor((uint)SysCursors.OCR_SIZEWE);      /* Size W E                   */
        static readonly IntPtr Def_SIZENS      = W32Function.LoadCursor((uint)SysCursors.OCR_SIZENS);      /* Size N S                   */
        static readonly IntPtr Def_SIZEALL     = W32Function.LoadCursor((uint)SysCursors.OCR_SIZEALL);     /* Size all                   */
        static readonly IntPtr Def_NO          = W32Function.LoadCursor((uint)SysCursors.OCR_NO);          /* Slashed circle             */
        static readonly IntPtr Def_HAND        = W32Function.LoadCursor((uint)SysCursors.OCR_HAND);        /* Hand                       */
        static readonly IntPtr Def_APPSTARTING = W32Function.LoadCursor((uint)SysCursors.OCR_APPSTARTING); /* Appstarting                */
        #endregion

        #region Private Propaties
        /// <summary>
        /// Private, so instances come only from GetInstance. A false result from CreateCursor is
        /// not reported here; it shows only as cursorInitialized staying false, so later
        /// ChangeNormalCursor calls return false.
        /// </summary>
        private CursorManager(GlobalCommon.DefaultValue.DeviceTypes type)
        {
            // Device type set
            _deviceType = type;

            // Cursor memory allocate
            _pcur = new System.IntPtr[CursorPath.Length];
            // Both arrays are sized from CursorPath, so slot i of each holds the cursor built from
            // image i+1. They are allocated even if the build later fails, which keeps
            // MaxCursorIndex at 8.
            _cursor = new System.Windows.Forms.Cursor[CursorPath.Length];

            // Initialize
            for (int i = 0; i < CursorPath.Length; i++)
            {
                // Handle is set invalid
                _pcur[i] = System.IntPtr.Zero;

                // Null set
                _cursor[i] = null;
            }

            // Cursor Create function Create 
            this.CreateCursor();
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~CursorManager()
        {
            // Cursor dispose
            this.CursorDispose();
        }
        #endregion

        #region Public Propaties

        /// <summary>
        /// Returns the shared instance for USB or SERIAL, creating it on first request. Repeated
        /// calls with the same type get the same object, so its cursors are built only once unless
        /// CreateCursor is called again.
        /// </summary>
        public static CursorManager GetInstance(GlobalCommon.DefaultValue.DeviceTypes type)
        {
            switch (type)
            {
                case GlobalCommon.DefaultValue.DeviceTypes.USB:    // USB
                    if (_instanceUSB == null)
                    {
                        // Double-checked creation: the outer null test skips the lock once the
                        // instance exists. The inner test stops two threads that both passed the
                        // outer test from each building an instance. One lock object guards both
                        // device types.
                        lock(syncRoot)
                        {
                            if (_instanceUSB == null)       _instanceUSB = new CursorManager(type);
                        }
                    }

                    return _instanceUSB;

                case GlobalCommon.DefaultValue.DeviceTypes.SERIAL:  // Serial
                    if (_instanceSerial == null)
                    {
                        lock(syncRoot)
                        {
                            if (_instanceSerial == null)    _instanceSerial = new CursorManager(type);
                        }
                    }

                    return _instanceSerial;

                default:
                    // Any device type other than USB or SERIAL has no cursor set.
                    throw new ArgumentOutOfRangeException("DeviceTypes");
            }
        }
        #endregion

        #region Private method
        /// <summary>
        /// Cursor dispose method
        /// </summary>
        /// <returns></returns>
        private void CursorDispose()
        {
            /* Resource dispose */
            if (this._pcur != null)
            {
                // Each handle is set back to Zero after DestroyIcon, so a second call (a rebuild
                // followed by the finalizer) skips handles already released.
                for (int i = 0; i < this._pcur.Length; i++)
                {
                    if (this._pcur[i] != System.IntPtr.Zero)
                    {
                        W32Function.DestroyIcon(this._pcur[i]);
                        this._pcur[i] = System.IntPtr.Zero;
                    }
                }
            }
            // Cursor objects are disposed and nulled after the raw handles, so every slot ends
            // empty and a later ChangeNormalCursor cannot reach a stale entry.
            if (this._cursor != null)
            {
                for (int i = 0; i < this._cursor.Length; i++)
                {
                    if (this._cursor[i] != null)
                    {
                        this._cursor[i].Dispose();
                        this._cursor[i] = null;
                    }
                }
            }
        }
        #endregion

        #region Public method
        /// <summary>
        /// Cursor initialization method
        /// </summary>
        /// <returns></returns>
        public bool CreateCursor()
        {
            // Flag turn off
            this.cursorInitialized = false;

            /* Cursor dispose */
            this.CursorDispose();

            // Any failure below returns false with cursorInitialized still false. This happens
            // when the registry root value is missing, the effect is off, an image is missing,
            // icon creation fails or an exception is thrown. The old set was already released
            // above, so a failed rebuild leaves no usable cursors.
            try
            {
                GlobalCommon.RegistryRap.RegistryRapper registry;
                GlobalCommon.RegistryRap.RegistryRootValue rootValue;

                /* Get to registory */
                if(this._deviceType == GlobalCommon.DefaultValue.DeviceTypes.USB)   // USB
                {
                    // Both device types read registry index 0. Only the wrapper class differs,
                    // chosen by _deviceType.
                    registry = new GlobalCommon.RegistryRap.USBRegistryRapper(0);  // Index 0:Main
                    rootValue = registry.GetRootValue();
                    if(rootValue == null)
                    {
                        GlobalCommon.GlobalFunction.Utility.ErrLogL("USB registry root value get failed.", new object[] { });
                        return false;
                    }
                }
                else                                                                // Serial
                {
                    registry = new GlobalCommon.RegistryRap.SerialRegistryRapper(0); // Index 0:Main
                    rootValue = registry.GetRootValue();
                    if(rootValue == null)
                    {
                        GlobalCommon.GlobalFunction.Utility.ErrLogL("Serial registry root value get failed.", new object[] { });
                        return false;
                    }
                }

                /* Check right click cursor change */
                if(rootValue.RightClickEffect == false)
                {
                    // Processing end
                    return false;
                }

                /* Path confirm */
                foreach(var tmpPath in this.CursorPath)
                {
                    // All eight files are checked before any cursor is built, so a missing image
                    // stops the build before any bitmap or handle is created. This path and the
                    // one used for loading both point into the Resource folder under the assembly
                    // directory.
                    var imgPath = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        OutImagePrefix + tmpPath
                    );
                    if(!System.IO.File.Exists(imgPath))
                    {
                        GlobalCommon.GlobalFunction.Utility.ErrLogL("Cursor image was not found.[{0}]", new object[] { imgPath });
                        return false;
                    }
                }

                /* For all cursor */
                for (int i = 0; i < this.CursorPath.Length; i++)
                {
                    // Every cursor is 64x64. The colour bitmap gets the image drawn into it, while
                    // the mask bitmap is left as created and is used only for its handle.
                    var bmpColor    = new System.Drawing.Bitmap(64, 64);
                    var bmpMask     = new System.Drawing.Bitmap(64, 64);
                    var imgPath     = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        "Resource", this.CursorPath[i]
                    );
                    // The image is scaled to fill the whole 64x64 colour bitmap, whatever its own
                    // size.
                    var img         = System.Drawing.Image.FromFile(imgPath, true);
                    using (var gcColor = System.Drawing.Graphics.FromImage(bmpColor))
                    {
                        /* Image draw */
                        gcColor.DrawImage(img, 0, 0, 64, 64);
                    }

                    /* Cursor information create */
                    var info        = new W32Struct.ICONINFO();
                    info.fIcon      = 0;    // Cursor
                    // Hotspot 32,32 is the centre of the 64x64 image, so the click point falls in
                    // the middle of the picture rather than at a corner.
                    info.xHotspot   = 32;   // X hot spot
                    info.yHotspot   = 32;   // Y hot spot

                    info.hbmMask    = bmpMask.GetHbitmap();
                    info.hbmColor   = bmpColor.GetHbitmap();

                    /* Icon make */
                    this._pcur[i] = W32Function.CreateIconIndirect(info);
                    // A zero handle means creation failed. The bitmaps and image are released
                    // before returning, and cursors built for earlier slots stay in the arrays
                    // until the next CursorDispose.
                    if(this._pcur[i] == System.IntPtr.Zero)
                    {
                        GlobalCommon.GlobalFunction.Utility.ErrLogL("CreateIconIndirect Err.[pcurID:{0},Win32(0x{1,0:X})]",
                            new object[] { 
                                i,
                                System.Runtime.InteropServices.Marshal.GetLastWin32Error()
                            }
                        );

                        /* Leak countermeasure */
                        if (bmpColor != null)       { bmpColor.Dispose(); }
                        if (img     != null)        { img.Dispose(); }
                        if (bmpMask != null)        { bmpMask.Dispose(); }

                        return false;
                    }

                    // The raw handle stays in _pcur[i] for DestroyIcon, while _cursor[i] supplies
                    // the Handle that ChangeNormalCursor passes to the system.
                    this._cursor[i] = new System.Windows.Forms.Cursor(this._pcur[i]);

                    /* Leak countermeasure */
                    if (bmpColor != null)   { bmpColor.Dispose(); }
                    if (img != null)        { img.Dispose(); }
                    if (bmpMask != null)    { bmpMask.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                /* Error display */
                GlobalCommon.GlobalFunction.Utility.ErrLogL("Right click cursors initialize error.[Win32(0x{0,0:X}), {1}]",
                    new object[] { 
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error(),
                        ex.Message
                    }
                );
                // GetLastWin32Error is logged with the exception message, and it may come from an
                // earlier Win32 call than the one that threw.
                return false;
            }

            // Flag on
            this.cursorInitialized = true;

            // Reached only when all eight slots hold a created cursor, which is the only path that
            // sets cursorInitialized.
            return true;
        }

        /// <summary>
        /// Cursor change
        /// </summary>
        /// <param name="index">Cursor ordinal number</param>
        /// <returns>bool(true:Cursor change OK, false:Err)</returns>
        public bool ChangeNormalCursor(int index)
        {
            // Checked before the index-0 case too, so even restoring the defaults is refused while
            // the set is not built.
            if (this.cursorInitialized == false)
            {
                // No initialized
                GlobalCommon.GlobalFunction.Utility.DbgLog("CursorInitialize failed.", new object[] { });
                return false;
            }

            /* Default cursor change */
            if (index == 0)
            {
                GlobalCommon.GlobalFunction.Utility.DbgLog("Changing cursor to default.", new object[] { });

                /* Cursor setting apply to default */
                bool ret = false;
                // Each call runs even after an earlier one fails, because the bool |= operator
                // always evaluates its right side. ret becomes true as soon as any SetSysCursor
                // returns false, so !ret is true only when all thirteen slots were restored.
                ret  |= !W32Function.SetSysCursor(Def_NORMAL,      (uint)SysCursors.OCR_NORMAL);       /* Normal select              */
                ret  |= !W32Function.SetSysCursor(Def_IBEAM,       (uint)SysCursors.OCR_IBEAM);        /* I beam                     */
                ret  |= !W32Function.SetSysCursor(Def_WAIT,        (uint)SysCursors.OCR_WAIT);         /* Wait                       */
                ret  |= !W32Function.SetSysCursor(Def_CROSS,       (uint)SysCursors.OCR_CROSS);        /* Cross hair                 */
                ret  |= !W32Function.SetSysCursor(Def_UP,          (uint)SysCursors.OCR_UP);           /* UP arrow                   */
                ret  |= !W32Function.SetSysCursor(Def_SIZENWSE,    (uint)SysCursors.OCR_SIZENWSE);     /* Size NW SE                 */
                ret  |= !W32Function.SetSysCursor(Def_SIZENESW,    (uint)SysCursors.OCR_SIZENESW);     /* Size NE SW                 */
                ret  |= !W32Function.SetSysCursor(Def_SIZEWE,      (uint)SysCursors.OCR_SIZEWE);       /* Size W E                   */
                ret  |= !W32Function.SetSysCursor(Def_SIZENS,      (uint)SysCursors.OCR_SIZENS);       /* Size N S                   */
                ret  |= !W32Function.SetSysCursor(Def_SIZEALL,     (uint)SysCursors.OCR_SIZEALL);      /* Size all                   */
                ret  |= !W32Function.SetSysCursor(Def_NO,          (uint)SysCursors.OCR_NO);           /* Slashed circle             */
                ret  |= !W32Function.SetSysCursor(Def_HAND,        (uint)SysCursors.OCR_HAND);         /* Hand                       */
                ret  |= !W32Function.SetSysCursor(Def_APPSTARTING, (uint)SysCursors.OCR_APPSTARTING);  /* Appstarting                */

                GlobalCommon.GlobalFunction.Utility.DbgLog("Changing cursor to default result.[{0}]", new object[] { !ret });
                // Index 0 is handled fully here and never reaches the range check or the _cursor
                // array.
                return !ret;
            }

            /* Check index  */
            if (index < 0 || this.MaxCursorIndex < index)
            {
                // Out of range
                GlobalCommon.GlobalFunction.Utility.DbgLog("Index is out of range.[{0}]", new object[] { index });
                return false;
            }

            GlobalCommon.GlobalFunction.Utility.DbgLog("Changing cursor to specity.[{0}]", new object[] { index });

            /* Cursor setting apply to specified */
            bool rt = false;
            // Indexes are 1-based over the eight images, so the array is read at index - 1.
            // Example: index 3 reads _cursor[2], built from 3.PNG, and all thirteen slots get that
            // same handle. Index 9 was already rejected because MaxCursorIndex is 8.
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_NORMAL);       /* Normal select              */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_IBEAM);        /* I beam                     */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_WAIT);         /* Wait                       */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_CROSS);        /* Cross hair                 */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_UP);           /* UP arrow                   */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_SIZENWSE);     /* Size NW SE                 */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_SIZENESW);     /* Size NE SW                 */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_SIZEWE);       /* Size W E                   */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_SIZENS);       /* Size N S                   */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_SIZEALL);      /* Size all                   */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_NO);           /* Slashed circle             */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_HAND);         /* Hand                       */
            rt  |= !W32Function.SetSysCursor(this._cursor[index - 1].Handle, (uint)SysCursors.OCR_APPSTARTING);  /* Appstarting                */

            GlobalCommon.GlobalFunction.Utility.DbgLog("Changing cursor to specity result.[{0}]", new object[] { !rt });
            // As in the default case, true only if every one of the thirteen SetSysCursor calls
            // succeeded.
            return !rt;
        }
        #endregion

        #region Private member
        #region 
        /// <summary>
        /// Switcher of handle whether it is initialized or not
        /// </summary>
        private bool cursorInitialized;

        /// <summary>
        /// Cursor information
        /// </summary>
        private System.IntPtr[]   _pcur;
        /// <summary>
        /// Parallel to _pcur: the Cursor wrapping the handle in the same slot.
        /// </summary>
        private System.Windows.Forms.Cursor[]   _cursor;

        /// <summary>
        /// Chooses which registry wrapper CreateCursor reads. It is fixed at construction.
        /// </summary>
        GlobalCommon.DefaultValue.DeviceTypes _deviceType;

        /// <summary>
        /// One lazily created instance per device type, so USB and serial cursor sets exist side by
        /// side.
        /// </summary>
        private static CursorManager _instanceUSB = null;
        private static CursorManager _instanceSerial = null;
        private static object syncRoot = new Object();

        /// <summary>
        /// Cursor outport path
        /// </summary>
        private static string OutImagePrefix = @"Resource\";
        #endregion
        #endregion
        #region Public member
        /// <summary>
        /// 0 only when _cursor is unallocated; after construction it is 8. That is also the highest
        /// index ChangeNormalCursor accepts, since index 0 means the defaults.
        /// </summary>
        public int MaxCursorIndex
        {
            get
            {
                if (this._cursor == null)   { return 0; }

                return this._cursor.Length;
            }
        }
        #endregion
    }
    #endregion
}
