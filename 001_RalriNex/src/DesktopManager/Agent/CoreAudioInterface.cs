/*
 * Declares the Windows Core Audio and COM enumerations: which audio data flow and device role to
 * ask for, the class-context flags used when creating COM objects, and device state bits. The
 * values are set to match their Windows SDK counterparts so they can be passed to those APIs
 * unchanged.
 */
namespace DesktopManager.Agent
{
    public enum EDataFlow : int
    {
        eRender,
        eCapture,
        eAll,
        /// <summary>
        /// Count sentinel equal to 3, not a real data flow.
        /// </summary>
        EDataFlow_enum_count
    }

    public enum ERole : int
    {
        eConsole,
        eMultimedia,
        eCommunications,
        ERole_enum_count
    }

    public enum CLSCTX : uint
    {
        CLSCTX_INPROC_SERVER = 0x1u,
        CLSCTX_INPROC_HANDLER = 0x2u,
        CLSCTX_LOCAL_SERVER = 0x4u,
        CLSCTX_INPROC_SERVER16 = 0x8u,
        CLSCTX_REMOTE_SERVER = 0x10u,
        CLSCTX_INPROC_HANDLER16 = 0x20u,
        CLSCTX_RESERVED1 = 0x40u,
        CLSCTX_RESERVED2 = 0x80u,
        CLSCTX_RESERVED3 = 0x100u,
        CLSCTX_RESERVED4 = 0x200u,
        CLSCTX_NO_CODE_DOWNLOAD = 0x400u,
        CLSCTX_RESERVED5 = 0x800u,
        CLSCTX_NO_CUSTOM_MARSHAL = 0x1000u,
        CLSCTX_ENABLE_CODE_DOWNLOAD = 0x2000u,
        CLSCTX_NO_FAILURE_LOG = 0x4000u,
        CLSCTX_DISABLE_AAA = 0x8000u,
        CLSCTX_ENABLE_AAA = 0x10000u,
        CLSCTX_FROM_DEFAULT_CONTEXT = 0x20000u,
        /// <summary>
        /// Composite contexts are ORs of the single flags; for example, CLSCTX_ALL is 0x1 | 0x4 |
        /// 0x10 | 0x2 = 0x17.
        /// </summary>
        CLSCTX_INPROC = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER,
        CLSCTX_SERVER = CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
        CLSCTX_ALL = CLSCTX_SERVER | CLSCTX_INPROC_HANDLER
    }

    public enum DeviceState
    {
        DEVICE_STATE_ACTIVE     = 0x00000001,
        DEVICE_STATE_DISABLE    = 0x00000002,
        DEVICE_STATE_NOTPRESENT = 0x00000004,
        DEVICE_STATE_UNPLUGGED  = 0x00000008,
        /// <summary>
        /// The OR of the four state bits above (1 | 2 | 4 | 8 = 0xF), used to match a device in any
        /// state.
        /// </summary>
        DEVICE_STATEMASK_ALL    = 0x0000000f
    }
}
