/*
 * Opens a handle to a HID device found through SetupAPI and sends mouse button and position events
 * to it as HID feature reports. A single shared instance is created on first request, and its
 * constructor runs Initialize. Initialize enumerates present HID interfaces and keeps the first
 * one that opens as _handle. EventRegister turns an array of INPUT records into control records,
 * filters them against a rectangle, queues them under a lock on MouseEventQueue and then drains
 * the queue through HidD_SetFeature. EventRegister checks the handle through IsUseful before
 * queuing, so after a failed Initialize it returns false until a later Initialize call opens a
 * device.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using GlobalCommon.GlobalFunction;

using GlobalCommon.Win32Rap;
using static GlobalCommon.Win32Rap.W32Struct;


namespace TPManager
{
    /// <summary>
    /// VHID Low Level 호출 기능을 담당하는 객체
    /// </summary>
    public sealed class VHID
    {
        #region 10차원
        /// <summary>
        /// Created lazily by GetInstance; null until the first call.
        /// </summary>
        private static VHID Instance = null;
        private static object syncRoot = new Object();
        const string vhidmini = "151C73CD-690E-4a3c-BECC-4B94357F17F2";
        const String enumdev = "ROOT";
        private bool _applicationVHIDMode = true;

        #region ThreadCheckingAndSend


        Thread EventSendingThread;

        public System.Boolean ApplicationVHIDMode
        {
            get { return _applicationVHIDMode; }
            set { _applicationVHIDMode = value; }
        }

        /// <summary>
        /// Starts as the invalid-handle value and is replaced by OpenDeviceInterface with the
        /// result of CreateFile, which may itself be invalid, so test it with IsAvailableHandle
        /// (through IsUseful) before sending.
        /// </summary>
        private IntPtr _handle = new IntPtr(W32FixedValue.INVALID_HANDLE_VALUE);
        /// <summary>
        /// Holds control records between EventRegister and SendMouseEvent. Both lock on this queue
        /// object, so queuing a batch and draining it do not interleave with another thread's work
        /// on the queue.
        /// </summary>
        Queue<W32Struct.HIDMINI_CONTROL_INFO> MouseEventQueue = new Queue<W32Struct.HIDMINI_CONTROL_INFO>();

    
        /// <summary>
        /// Initialize VHID Driver
        /// </summary>
        private VHID()
        {
            // Initialize is called from the constructor and may be called again by callers; each
            // call closes the handle it replaces.
            Initialize();
        }

        /// <summary>
        /// Destroy VHID Driver
        /// </summary>
        ~VHID()
        {
            if (IsAvailableHandle(_handle) == true)
            {
                if (W32Function.CloseHandle(_handle) == true)
                {
                    Utility.InfoLog("HID device handle closed.");
                }
                else
                {
                    Utility.ErrLogL("Failed : HID device CloseHandle.[Win32(0x{0,0:X})]", Marshal.GetLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Returns instance of VHID
        /// </summary>
        /// <returns></returns>
        public static VHID GetInstance()
        {
            // The first check skips the lock once the instance exists. The second check inside the
            // lock stops two threads that both saw null from each constructing an instance. The
            // instance is returned even if its Initialize found no device.
            if (Instance == null)
            {
                lock (syncRoot)
                {
                    if (Instance == null)
                    {
                        Instance = new VHID();
                    }
                }
            }
            return Instance;
        }

        /// <summary>
        /// Verify a virtual HID device. 이 함수 하나로만 VHID JIG 제어.
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            bool isDevice = false; // Device Found

            // Get hid guid                        
            Guid hidGuid = new Guid();
            // Fills hidGuid with the device interface class GUID for HID devices, which is used
            // both to build the device set and to enumerate its interfaces.
            W32Function.HidD_GetHidGuid(ref hidGuid);

            // Get present device information set
            IntPtr infoset_handle = new IntPtr(W32FixedValue.INVALID_HANDLE_VALUE);
            // DIGCF_PRESENT limits the set to devices currently attached, and
            // DIGCF_DEVICEINTERFACE makes the GUID be treated as an interface class, so the set
            // holds the present HID interfaces.
            infoset_handle = W32Function.SetupDiGetClassDevs(ref hidGuid, null, IntPtr.Zero, W32FixedValue.DIGCF_PRESENT | W32FixedValue.DIGCF_DEVICEINTERFACE);

            // The handle is compared at the process's pointer width, because calling ToInt32 on a
            // 64-bit pointer whose value does not fit in an int throws OverflowException.
            if (IntPtr.Size == 4)
            {
                isDevice = !(infoset_handle.ToInt32() == W32FixedValue.INVALID_HANDLE_VALUE);
            }
            else
            {
                isDevice = !(infoset_handle.ToInt64() == W32FixedValue.INVALID_HANDLE_VALUE);
            }

            if (isDevice == false)
            {
                Utility.DbgLog("SetupDiGetClassDevs err[{0},win32({1,0:X}),hidGuid({2})]", infoset_handle, Marshal.GetLastWin32Error(), hidGuid);
                return false;
            }

            // Initialize interface device data
            W32Struct.SP_DEVICE_INTERFACE_DATA interface_data = new W32Struct.SP_DEVICE_INTERFACE_DATA();
            W32Struct.SP_DEVINFO_DATA info_data = new W32Struct.SP_DEVINFO_DATA();

            // SetupAPI requires cbSize to hold the structure size before the structures are passed
            // in.
            interface_data.cbSize = Marshal.SizeOf(interface_data);
            info_data.cbSize = Marshal.SizeOf(info_data);

            // Get each device interface data in device information data            
            isDevice = false;
            // The member index starts at 0 and increases until the enumeration call returns false,
            // which happens once the index passes the last interface. The loop stops at the first
            // interface whose detail can be read and whose path opens, so with several HID devices
            // present the lowest index that opens wins.
            for (int i = 0; W32Function.SetupDiEnumDeviceInterfaces(infoset_handle, IntPtr.Zero, ref hidGuid, i, ref interface_data) == true; i++)
            {
                if (OpenDeviceInterface(infoset_handle, ref interface_data) == true)
                {
                    isDevice = true;
                    break;
                }
            }

            // Release device information set
            if (W32Function.SetupDiDestroyDeviceInfoList(infoset_handle) == false)
            {
                // A failure here is only logged; the returned result still reflects whether a
                // device was opened.
                Utility.DbgLog("SetupDiDestroyDeviceInfoList err[{0},win32({1,0:X})]", false, Marshal.GetLastWin32Error());
            }

            // Cannot find the device
            if (isDevice == false)
            {
                // Reached both when the set holds no interfaces and when none of them could be
                // opened.
                Utility.ErrLogL("HID device is not found.");
            }
            return isDevice;
        }

        /// <summary>
        /// Control 가능한지 확인하는 함수
        /// </summary>
        /// <returns></returns>
        public bool IsUseful()
        {
            // Valid means neither zero nor the invalid-handle value; no call is made to the device
            // to confirm it still responds.
            if (IsAvailableHandle(_handle) == true)
            {
                return true;
            }
            Utility.DbgLog("VHID Handle is Invalid.");
            return false;
        }

        /// <summary>
        /// 마우스 이벤트 이중 발생 방지를 위해 큐잉방식 사용.
        /// 입력파라미터가 배열이기 때문에 이중 루프를 사용하는데 안쪽 for문에서
        /// try~catch를 사용할 시 로그에 예외가 감지되어 기록되므로 다중예외처리 방식을 사용함.
        /// </summary>
        /// <param name="Inputs"></param>
        /// <param name="Range"></param>
        /// <param name="Is_Range"></param>
        /// <param name="calX"></param>
        /// <param name="calY"></param>
        /// <param name="calibrating"></param>
        /// <returns></returns>
        public bool EventRegister(W32Struct.INPUT[] Inputs, Rectangle Range, bool Is_Range, int calX, int calY, int calibrating)
        {
            // Stays false when the handle is unusable, so no input is queued in that case.
            bool result = false;

            // Check All Event        
            W32Struct.HIDMINI_CONTROL_INFO strEvent = new W32Struct.HIDMINI_CONTROL_INFO();
            // ReportId and ControlCode are set once here and carried by every record queued in
            // this call; only Button, X and Y change per input.
            strEvent.ReportId = W32FixedValue.HIDCONTROL_SELLECTION_REPORT_ID;
            strEvent.ControlCode = W32FixedValue.HIDMINI_CONTROL_CODE_MOUSE_EVENT;

            try
            {
                if (IsUseful() == false)
                {
                    result = false;
                }
                else
                {
                    lock (MouseEventQueue)
                    {
                        // A null Inputs throws at Inputs.Length, and the outer handler catches it
                        // and returns false. An empty array queues nothing, and the result then
                        // comes from draining whatever is already queued.
                        for (int i = 0; i < Inputs.Length; i++)
                        {
                            // Mouse Left Button
                            switch (Inputs[i].mi.dwFlags)
                            {
                                // Button is not reset per input, so a flag value matching no case
                                // below keeps the button of the previous input, or the initial
                                // value if no case has matched yet.
                                case W32FixedValue.MOUSEEVENTF_LEFTDOWN:
                                    strEvent.ControlBuffer.Button = W32FixedValue.VHID_MOUSE_EVENT_LBUTTON_PRESS;
                                    break;
                                case W32FixedValue.MOUSEEVENTF_RIGHTDOWN:
                                    strEvent.ControlBuffer.Button = W32FixedValue.VHID_MOUSE_EVENT_RBUTTON_PRESS;
                                    break;
                                case W32FixedValue.MOUSEEVENTF_LEFTUP:
                                    strEvent.ControlBuffer.Button = W32FixedValue.VHID_MOUSE_EVENT_LBUTTON_RELEASE;
                                    break;
                                case W32FixedValue.MOUSEEVENTF_RIGHTUP:
                                    strEvent.ControlBuffer.Button = W32FixedValue.VHID_MOUSE_EVENT_RBUTTON_RELEASE;
                                    break;
                                case 0x3:
                                    break;
                            }

                            // The int values are narrowed to ushort, keeping the low 16 bits in an
                            // unchecked context: dx = 70000 becomes 4464 and dx = -1 becomes
                            // 65535.
                            strEvent.ControlBuffer.X = (ushort)Inputs[i].mi.dx;
                            strEvent.ControlBuffer.Y = (ushort)Inputs[i].mi.dy;

                            // Each input has its own try, so an exception while queuing one record
                            // is logged and the loop continues with the next input.
                            try
                            {
                                bool x_range = false;
                                bool y_range = false;
                                Boolean Range_CHK = true;


                                // The filter applies only when Is_Range is true and calibrating
                                // equals 2; otherwise every record passes. It tests calX and calY,
                                // not each input's dx and dy, so all inputs in one call get the
                                // same outcome.
                                if ((Is_Range == true) && (calibrating == 2))
                                {
                                    // Both edges are inclusive: with Range.X = 10 and Width = 100,
                                    // calX from 10 through 110 passes, while 9 or 111 fails.
                                    if ((Range.X <= calX) && (Range.X + Range.Width >= calX))
                                        x_range = true;
                                    else
                                        x_range = false;

                                    if ((Range.Y <= calY) && (Range.Y + Range.Height >= calY))
                                        y_range = true;
                                    else
                                        y_range = false;

                                    if (x_range && y_range)
                                        Range_CHK = true;
                                    else
                                        Range_CHK = false;
                                }
                                else
                                {
                                    Range_CHK = true;

                                }
                           
                                // A record with Button equal to 0 is queued even when the point
                                // lies outside Range.
                                if (Range_CHK || strEvent.ControlBuffer.Button == 0)
                                {                                            
                                    MouseEventQueue.Enqueue(strEvent);
                                }
                            }
                            catch (Exception e)
                            {
                                Utility.ErrLogL("Exception from VHID event queuing.[Button:{0} X:{1} Y:{2} ({3})]", strEvent.ControlBuffer.Button, strEvent.ControlBuffer.X, strEvent.ControlBuffer.Y, e.Message);
                            }
                        }

                    }
                    // Called after the lock is released. SendMouseEvent takes the same lock again,
                    // so it also drains records queued earlier or by other callers.
                    result = SendMouseEvent();
                }         
            }
            catch (Exception e)
            {
                Utility.ErrLogL("Exception from MultiEventRegister.[{0}][{1}]", e.Message, e.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// HidD_SetFeature를 호출하여 지그에게 제어 명령을 전달.
        /// </summary>
        /// <returns></returns>
        private bool SendMouseEvent()
        {
            // Starts true so an empty queue reports success.
            bool ret = true;

            try
            {
                lock (MouseEventQueue)
                {
                    // Records go out in the order they were queued. On the first failed send the
                    // method returns false. The failed record has already been dequeued, and any
                    // records after it stay in the queue for the next call.
                    while (ret == true && MouseEventQueue.Count > 0)
                    {
                        W32Struct.HIDMINI_CONTROL_INFO strEvent = MouseEventQueue.Dequeue();

                        // The record is passed by reference with its marshaled size as the buffer
                        // length.
                        ret = W32Function.HidD_SetFeature(_handle, ref strEvent, (ulong)Marshal.SizeOf(strEvent));

                        if (ret == false)
                        {
                            Utility.ErrLogL("HidD_SetFeature err({0})", Utility.ConvertIntToHexString(Marshal.GetLastWin32Error()));
                            return false;
                        }
                    }
                }
            }
            catch
            {
                Utility.ErrLogL("Exception:Queue.Dequeue or HidD_SetFeature. Win32({0})", Marshal.GetLastWin32Error());
                return false;
            }
            return ret;
        }

        /// <summary>
        /// VHID 제어 Thread에 의해 호출되는 함수.
        /// </summary>
        private void Run()
        {
            
            while (true)
            {
                if (MouseEventQueue.Count > 0)
                {
                    SendMouseEvent();                    
                }
                else
                {                        
                    Thread.Sleep(1);                    
                }    
            }
        }

        /// <summary>
        /// VHID 제어 입력 이벤트 큐잉 Thread 시작
        /// </summary>
        /// <returns></returns>
        private bool Start()
        {
            try
            {
                this.EventSendingThread = new Thread(this.Run);
                this.EventSendingThread.IsBackground = true;
                this.EventSendingThread.Start();
            }
            catch (Exception e)
            {
                Utility.ErrLogH("Exception from EventRegister.[{0}][{1}]", e.Message, e.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 장치의 경로를 인자로 받아 Handle 인스턴스를 생성 후에 반환.
        /// 이 때 랜선 연결 지점에서 가까운 포트를 선택할 경우 정상적으로 생성되지 못하고
        /// 반환값으로 Handle이 생성되지 못하였음을 리턴함.
        /// Panel Jig port를 선택할 것.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private IntPtr CreateFile(string path)
        {
            W32Struct.SECURITY_ATTRIBUTES sec = new W32Struct.SECURITY_ATTRIBUTES();
            
            Utility.DbgLog("start[path={0}]", path);

            try
            {
                sec.lpSecurityDescriptor = IntPtr.Zero;
                // bInheritHandle set to true lets child processes created with handle inheritance
                // receive this handle.
                sec.bInheritHandle = true;
                sec.nLength = Marshal.SizeOf(sec);
                // The device is opened for read with no sharing, and OPEN_EXISTING is passed as the
                // creation disposition; a second opener will fail while this handle is held.
                IntPtr pHandle = W32Function.CreateFile(path, W32FixedValue.GENERIC_READ,
                                                         0, ref sec, (uint)W32FixedValue.OPEN_EXISTING, 0, 0);                
                // An invalid result is logged but still returned, and callers test it with
                // IsAvailableHandle.
                if (IsAvailableHandle(pHandle) == false)
                {
                    Utility.ErrLogL("CreateFile err[{0},win32({1,0:X})]", pHandle.ToInt64(), Marshal.GetLastWin32Error());
                }

                Utility.DbgLog("CreateFile[handle={0,0:X}]", pHandle.ToInt64());
                return pHandle;
            }
            catch (Exception e)
            {
                Utility.ErrLogH("Exception[{0}][{1}]", e.Message, e.StackTrace);
                return new IntPtr(W32FixedValue.INVALID_HANDLE_VALUE);
            }
        }

        /// <summary>
        /// Detect device
        /// </summary>
        /// <param name="deviceInformationHandle"></param>
        /// <param name="interfaceDeviceData"></param>
        /// <returns></returns>
        private bool OpenDeviceInterface(IntPtr deviceInformationHandle, ref W32Struct.SP_DEVICE_INTERFACE_DATA interfaceDeviceData)
        {
            // Initialize message
            W32Struct.SP_DEVICE_INTERFACE_DETAIL_DATA detailData = new W32Struct.SP_DEVICE_INTERFACE_DETAIL_DATA();
            // Filled by the first detail call, which passes no buffer and only reports the byte
            // count the path needs. That call is expected to fail, so its result is not checked.
            int length = 0;

            // Get length  
            W32Function.SetupDiGetDeviceInterfaceDetail(deviceInformationHandle, ref interfaceDeviceData, IntPtr.Zero, 0, out length, IntPtr.Zero);

            // Allocate memory
            IntPtr detailDataBuffer = Marshal.AllocHGlobal(length);


            // cbSize must hold the size SetupAPI expects for the fixed part of the detail
            // structure, not the buffer length.
            if (IntPtr.Size == 4)
            {
                // On 32-bit this is 4 for the int field plus SystemDefaultCharSize, which is 2 on
                // Windows, giving 6. The 64-bit branch writes 8 because the structure is padded to
                // 8-byte alignment there.
                detailData.cbSize = Marshal.SizeOf(detailData.cbSize) + Marshal.SystemDefaultCharSize;
                Marshal.WriteInt32(detailDataBuffer, detailData.cbSize);
            }
            else
            {
                detailData.cbSize = 8;
                Marshal.WriteInt32(detailDataBuffer, detailData.cbSize);
            }

            // Read content              
            System.Boolean bRes = W32Function.SetupDiGetDeviceInterfaceDetail(deviceInformationHandle, ref interfaceDeviceData, detailDataBuffer, length, out length, IntPtr.Zero);

            if (bRes == true)
            {
                // The path text begins immediately after the 4-byte cbSize field, so the offset is
                // 4 bytes on both pointer widths.
                IntPtr pDevicePath = new IntPtr(detailDataBuffer.ToInt64() + Marshal.SizeOf(detailData.cbSize));
                // Reads characters up to the terminating null using the platform default character
                // size.
                String path = Marshal.PtrToStringAuto(pDevicePath);

                Utility.DbgLog("Device Path = {0}", path);
                Utility.DbgLog("Device Path Length = {0}", path.Length);

                // The handle is assigned even on failure, so a failed open leaves _handle invalid
                // and IsUseful returns false. An earlier handle is closed first, since the device
                // is opened without sharing.
                if (IsAvailableHandle(_handle)) W32Function.CloseHandle(_handle);
                _handle = CreateFile(path);
                if (IsAvailableHandle(_handle) == false)
                {
                    bRes = false;
                }
            }
            else
            {
                Utility.DbgLog("SetupDiGetDeviceInterfaceDetail err[False,win32({0,0:X})]", Marshal.GetLastWin32Error());
            }
            // Freed on both branches, after the path string has been read into a managed string.
            Marshal.FreeHGlobal(detailDataBuffer);
            detailDataBuffer = IntPtr.Zero;

            // Release
            return bRes;
        }

        /// <summary>
        /// 인수가 Handle.ToInt32()인 경우 특히 32bit OS는 Handle != Zero가 true가 되는 경우가 발생한다.
        /// 이 때문에 조건을 추가하여 32bit에서도 정확히 동작하도록 생성한 함수
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        private bool IsAvailableHandle(IntPtr Handle)
        {
            // Both zero and the invalid-handle value count as unusable, so a handle that was never
            // assigned is rejected as well as a failed open.
            if (Handle == IntPtr.Zero)
            {
                return false;
            }
            // As in Initialize, the comparison uses the pointer width, because ToInt32 on a 64-bit
            // handle outside the int range would throw instead of returning false.
            if (IntPtr.Size == 4)
            {
                return !(Handle.ToInt32() == W32FixedValue.INVALID_HANDLE_VALUE);
            }
            else
            {
                return !(Handle.ToInt64() == W32FixedValue.INVALID_HANDLE_VALUE);
            }
        }
        #endregion
        #endregion

    }
}
