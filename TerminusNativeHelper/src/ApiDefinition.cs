/*
 * Binds Objective-C WebRTC protocols and one class for use from .NET. Two model classes let
 * managed subclasses receive peer-connection and video-capturer callbacks. Two wrappers expose an
 * existing native object, known only to conform to a protocol, as the matching managed interface.
 * RTCVideoSource binds to a native class of that name. Each NSObject-derived type supports three
 * ways to get an instance: managed creation that sends "init", wrapping an existing handle, and
 * construction requested by native code through a registrar callback. Static factories build
 * instances from a handle and, when the caller owns that handle, release the reference it passed
 * in.
 */
using System;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;
#nullable enable
#nullable disable
namespace Terminus.NativeHelper
{
    /// <summary>
    /// Managed base for the peer-connection delegate protocol, registered as its own Objective-C
    /// class; subclasses override the callbacks they want to handle.
    /// </summary>
    [global::Foundation.ProtocolAttribute]
    [global::Foundation.Register("ApiDefinition__Terminus_NativeHelper_RTCPeerConnectionDelegate", false)]
    [global::Foundation.ModelAttribute]
    public unsafe class RTCPeerConnectionDelegate : global::Foundation.NSObject, global::Terminus.NativeHelper.IRTCPeerConnectionDelegate
    {
        /// <summary>
        /// Passing NSObjectFlag.Empty skips the base constructor's native setup, so this
        /// constructor can send "init" itself; IsDirectBinding is cleared first so the message goes
        /// through SuperHandle.
        /// </summary>
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        [global::Foundation.Export("init")]
        public RTCPeerConnectionDelegate()
            : base(NSObjectFlag.Empty)
        {
            IsDirectBinding = false;
            // InitializeHandle stores the pointer returned by "init", and the "init" string names
            // the selector if initialization has to be reported.
            InitializeHandle(global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper(this.SuperHandle, Selector.GetHandle("init")), "init");
        }

        /// <summary>
        /// For subclasses that take over native initialization themselves; no "init" message is
        /// sent here.
        /// </summary>
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        protected RTCPeerConnectionDelegate(NSObjectFlag t) : base(t)
        {
            IsDirectBinding = false;
        }

        /// <summary>
        /// Wraps an already existing native object; the handle is adopted as given and no "init" is
        /// sent.
        /// </summary>
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        protected internal RTCPeerConnectionDelegate(global::ObjCRuntime.NativeHandle handle) : base(handle)
        {
            IsDirectBinding = false;
        }


        /// <summary>
        /// Each exported callback body only throws, so an override must not call base; the Export
        /// string is the Objective-C selector the method answers.
        /// </summary>
        [global::Foundation.ExportAttribute("peerConnection:didAddReceiver:streams:")]
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual unsafe void DidAddReceiver(global::Terminus.NativeHelper.RTCPeerConnection peerConnection, global::Terminus.NativeHelper.RTCRtpReceiver receiver, global::Terminus.NativeHelper.RTCMediaStream[] streams)
        {
            throw new global::Foundation.You_Should_Not_Call_base_In_This_Method();
        }

        [global::Foundation.ExportAttribute("peerConnection:didAddStream:")]
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual unsafe void DidAddStream(global::Terminus.NativeHelper.RTCPeerConnection peerConnection, global::Terminus.NativeHelper.RTCMediaStream stream)
        {
            throw new global::Foundation.You_Should_Not_Call_base_In_This_Method();
        }

        /// <summary>
        /// newState carries the new ICE connection state; the base body throws like the others.
        /// </summary>
        [global::Foundation.ExportAttribute("peerConnection:didChangeIceConnectionState:")]
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual unsafe void DidChangeIceConnectionState(global::Terminus.NativeHelper.RTCPeerConnection peerConnection, global::Terminus.NativeHelper.RTCIceConnectionState newState)
        {
            throw new global::Foundation.You_Should_Not_Call_base_In_This_Method();
        }

        [global::Foundation.ExportAttribute("peerConnection:didChangeIceGatheringState:")]
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual unsafe void DidChangeIceGatheringState(global::Terminus.NativeHelper.RTCPeerConnection peerConnection, global::Terminus.NativeHelper.RTCIceGatheringState newState)
        {
            throw new global::Foundation.You_Should_Not_Call_base_In_This_Method();
        }

        [global::Foundation.ExportAttribute("peerConnection:didChangeSignalingState:")]
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual unsafe void DidChangeSignalingState(global::Terminus.NativeHelper.RTCPeerConnection peerConnection, global::Terminus.NativeHelper.RTCSignalingState stateChanged)
        {
            throw new global::Foundation.You_Should_Not_Call_base_In_This_Method();
        }

        /// <summary>
        /// Invoked with each ICE candidate the connection produces, for the override to forward to
        /// the remote peer.
        /// </summary>
        [global::Foundation.ExportAttribute("peerConnection:didGenerateIceCandidate:")]
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual unsafe void DidGenerateIceCandidate(global::Terminus.NativeHelper.RTCPeerConnection peerConnection, global::Terminus.NativeHelper.RTCIceCandidate candidate)
        {
            throw new global::Foundation.You_Should_Not_Call_base_In_This_Method();
        }

        [global::Foundation.ExportAttribute("peerConnection:didRemoveStream:")]
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual unsafe void DidRemoveStream(global::Terminus.NativeHelper.RTCPeerConnection peerConnection, global::Terminus.NativeHelper.RTCMediaStream stream)
        {
            throw new global::Foundation.You_Should_Not_Call_base_In_This_Method();
        }

        /// <summary>
        /// Has a single parameter because the selector "peerConnectionShouldNegotiate:" takes only
        /// the connection.
        /// </summary>
        [global::Foundation.ExportAttribute("peerConnectionShouldNegotiate:")]
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual unsafe void PeerConnectionShouldNegotiate(global::Terminus.NativeHelper.RTCPeerConnection peerConnection)
        {
            throw new global::Foundation.You_Should_Not_Call_base_In_This_Method();
        }

        /// <summary>Constructor used when unmanaged code allocates a managed object (used by the runtime).</summary>
        /// <param name="nativeHandle">The unmanaged object that was allocated.</param>
        /// <param name="dummy">A dummy parameter used only to select this constructor instead of the public one.</param>
        internal RTCPeerConnectionDelegate(IntPtr nativeHandle, global::ObjCRuntime.IManagedRegistrar dummy) : this()
        {
            // pobj from the registrar callback becomes this object's handle, replacing whatever
            // this() set, and the NativeRef flag is set on it.
            handle = nativeHandle;
            flags = global::Foundation.NSObject.Flags.NativeRef;
        }

        /// <summary>
        /// Factory the runtime can use to build a managed peer for an existing handle through the
        /// handle constructor.
        /// </summary>
        public static global::Foundation.NSObject _Xamarin_ConstructNSObject(global::ObjCRuntime.NativeHandle nativeHandle)
        {
            return new global::Terminus.NativeHelper.RTCPeerConnectionDelegate(nativeHandle);
        }

        /// <summary>
        /// When owns is true, the caller has handed over a reference, so it is released through
        /// TryReleaseINativeObject once the wrapper exists; when false, nothing is released.
        /// </summary>
        public static global::ObjCRuntime.INativeObject _Xamarin_ConstructINativeObject(global::ObjCRuntime.NativeHandle nativeHandle, bool owns)
        {
            var ret = new global::Terminus.NativeHelper.RTCPeerConnectionDelegate(nativeHandle);
            if (owns)
            {
                global::ObjCRuntime.Runtime.TryReleaseINativeObject(ret);
            }

            return ret;
        }

        /// <summary>
        /// Holds the entry point that native code calls when it allocates this class and needs a
        /// managed counterpart.
        /// </summary>
        internal sealed unsafe class __Registrar_Callbacks__
        {
            /// <summary>Registrar callback to construct a managed instance from an unmanaged (Terminus_NativeHelper_RTCPeerConnectionDelegate).</summary>
            [UnmanagedCallersOnly(EntryPoint = "callback_1026_Terminus_NativeHelper_RTCPeerConnectionDelegate__ctor")]
            public static global::ObjCRuntime.NativeHandle callback_1026_Terminus_NativeHelper_RTCPeerConnectionDelegate__ctor(IntPtr pobj, IntPtr sel, byte* call_super, IntPtr* exception_gchandle)
            {
                try
                {
                    // If pobj already has a managed object, call_super is set to 1 and pobj is
                    // returned unchanged, so no second managed instance is made.
                    if (global::ObjCRuntime.Runtime.HasNSObject(pobj) != 0)
                    {
                        *call_super = 1;
                        return (global::ObjCRuntime.NativeHandle) pobj;
                    }

                    // Otherwise a new instance is built through the dummy-parameter constructor,
                    // the default argument serving only to pick that overload, and its handle is
                    // returned.
                    return global::ObjCRuntime.NativeObjectExtensions.GetHandle(new global::Terminus.NativeHelper.RTCPeerConnectionDelegate(pobj, default /* this is a dummy argument */));
                }
                catch (global::System.Exception exc)
                {
                    *exception_gchandle = global::ObjCRuntime.Runtime.AllocGCHandle(exc);
                    // An exception must not unwind out of an UnmanagedCallersOnly method, so it
                    // was stored in a GC handle written to exception_gchandle, and a zero handle
                    // is returned.
                    return default;
                }
            }
        }
    }


    /// <summary>
    /// Presents a native object that only conforms to the capturer delegate protocol as
    /// IRTCVideoCapturerDelegate; BaseWrapper keeps the handle and the owns flag.
    /// </summary>
    internal unsafe sealed class RTCVideoCapturerDelegateWrapper : global::ObjCRuntime.BaseWrapper, global::Terminus.NativeHelper.IRTCVideoCapturerDelegate
    {
        /// <summary>
        /// Conditional Preserve keeps this constructor whenever the linker keeps the type, since
        /// the runtime reaches it only through the factory below.
        /// </summary>
        [global::Foundation.Preserve(Conditional = true)]
        public RTCVideoCapturerDelegateWrapper(global::ObjCRuntime.NativeHandle handle, bool owns)
            : base(handle, owns)
        {
        }

        /// <summary>
        /// Unlike the NSObject factories, owns is passed on to BaseWrapper rather than released
        /// here.
        /// </summary>
        public static global::ObjCRuntime.INativeObject _Xamarin_ConstructINativeObject(global::ObjCRuntime.NativeHandle nativeHandle, bool owns)
        {

            return new global::Terminus.NativeHelper.RTCVideoCapturerDelegateWrapper(nativeHandle, owns);
        }
    }

    /// <summary>
    /// Same model pattern as RTCPeerConnectionDelegate, for the video-capturer delegate protocol;
    /// no callback members are declared in it.
    /// </summary>
    [global::Foundation.ProtocolAttribute]
    [global::Foundation.Register("ApiDefinition__Terminus_NativeHelper_RTCVideoCapturerDelegate", false)]
    [global::Foundation.ModelAttribute]
    public unsafe class RTCVideoCapturerDelegate : global::Foundation.NSObject, global::Terminus.NativeHelper.IRTCVideoCapturerDelegate
    {
        /// <summary>
        /// NSObjectFlag.Empty defers native setup so "init" can be sent through SuperHandle once
        /// IsDirectBinding is false.
        /// </summary>
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        [global::Foundation.Export("init")]
        public RTCVideoCapturerDelegate()
            : base(NSObjectFlag.Empty)
        {
            IsDirectBinding = false;
            InitializeHandle(global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper(this.SuperHandle, Selector.GetHandle("init")), "init");
        }

        /// <summary>
        /// Subclass hook that leaves native initialization to the caller.
        /// </summary>
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        protected RTCVideoCapturerDelegate(NSObjectFlag t) : base(t)
        {
            IsDirectBinding = false;
        }

        /// <summary>
        /// Adopts an existing native handle without sending "init".
        /// </summary>
        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        protected internal RTCVideoCapturerDelegate(global::ObjCRuntime.NativeHandle handle) : base(handle)
        {
            IsDirectBinding = false;
        }

        /// <summary>Constructor used when unmanaged code allocates a managed object (used by the runtime).</summary>
        /// <param name="nativeHandle">The unmanaged object that was allocated.</param>
        /// <param name="dummy">A dummy parameter used only to select this constructor instead of the public one.</param>
        internal RTCVideoCapturerDelegate(IntPtr nativeHandle, global::ObjCRuntime.IManagedRegistrar dummy) : this()
        {
            // The native-allocated pointer replaces the handle set by this(), and NativeRef is set
            // in flags.
            handle = nativeHandle;
            flags = global::Foundation.NSObject.Flags.NativeRef;
        }

        public static global::Foundation.NSObject _Xamarin_ConstructNSObject(global::ObjCRuntime.NativeHandle nativeHandle)
        {
            return new global::Terminus.NativeHelper.RTCVideoCapturerDelegate(nativeHandle);
        }

        /// <summary>
        /// Releases the passed-in reference only when owns is true, the same as the other NSObject
        /// factories.
        /// </summary>
        public static global::ObjCRuntime.INativeObject _Xamarin_ConstructINativeObject(global::ObjCRuntime.NativeHandle nativeHandle, bool owns)
        {
            var ret = new global::Terminus.NativeHelper.RTCVideoCapturerDelegate(nativeHandle);
            if (owns)
            {
                global::ObjCRuntime.Runtime.TryReleaseINativeObject(ret);
            }

            return ret;
        }

        /// <summary>
        /// Native code calls the entry point here to get a managed instance for a native allocation
        /// of this class.
        /// </summary>
        internal sealed unsafe class __Registrar_Callbacks__
        {
            /// <summary>Registrar callback to construct a managed instance from an unmanaged (Terminus_NativeHelper_RTCVideoCapturerDelegate).</summary>
            [UnmanagedCallersOnly(EntryPoint = "callback_1027_Terminus_NativeHelper_RTCVideoCapturerDelegate__ctor")]
            public static global::ObjCRuntime.NativeHandle callback_1027_Terminus_NativeHelper_RTCVideoCapturerDelegate__ctor(IntPtr pobj, IntPtr sel, byte* call_super, IntPtr* exception_gchandle)
            {
                try
                {
                    // An existing managed peer is reused: call_super is set and pobj is returned
                    // as is.
                    if (global::ObjCRuntime.Runtime.HasNSObject(pobj) != 0)
                    {
                        *call_super = 1;
                        return (global::ObjCRuntime.NativeHandle) pobj;
                    }

                    // A new instance is created through the dummy-parameter overload and its
                    // handle returned.
                    return global::ObjCRuntime.NativeObjectExtensions.GetHandle(new global::Terminus.NativeHelper.RTCVideoCapturerDelegate(pobj, default /* this is a dummy argument */));
                }
                catch (global::System.Exception exc)
                {
                    *exception_gchandle = global::ObjCRuntime.Runtime.AllocGCHandle(exc);
                    // The exception already sits behind exception_gchandle, and the zero handle
                    // returned marks the failure.
                    return default;
                }
            }
        }
    }

    /// <summary>
    /// Wrapper that exposes a native object conforming to the renderer protocol as
    /// IRTCVideoRenderer, keeping handle and ownership in BaseWrapper.
    /// </summary>
    internal unsafe sealed class RTCVideoRendererWrapper : global::ObjCRuntime.BaseWrapper, global::Terminus.NativeHelper.IRTCVideoRenderer
    {
        [global::Foundation.Preserve(Conditional = true)]
        public RTCVideoRendererWrapper(global::ObjCRuntime.NativeHandle handle, bool owns)
            : base(handle, owns)
        {
        }

        /// <summary>
        /// Passes owns straight to the wrapper, which then holds the ownership decision.
        /// </summary>
        public static global::ObjCRuntime.INativeObject _Xamarin_ConstructINativeObject(global::ObjCRuntime.NativeHandle nativeHandle, bool owns)
        {

            return new global::Terminus.NativeHelper.RTCVideoRendererWrapper(nativeHandle, owns);
        }
    }

    /// <summary>
    /// The true argument binds to the existing native class "RTCVideoSource" instead of registering
    /// a new one; the type also implements the capturer delegate interface.
    /// </summary>
    [global::Foundation.Register("RTCVideoSource", true)]
    public unsafe class RTCVideoSource : global::Foundation.NSObject, global::Terminus.NativeHelper.IRTCVideoCapturerDelegate
    {
        /// <summary>
        /// Returns the class pointer looked up once in the static constructor.
        /// </summary>
        public override global::ObjCRuntime.NativeHandle ClassHandle { get { return class_ptr; } }

        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        [global::Foundation.Export("init")]
        public RTCVideoSource()
            : base(NSObjectFlag.Empty)
        {
            // IsDirectBinding is true only when the runtime type is defined in this binding's
            // assembly; a subclass from another assembly gets false and has "init" sent through
            // SuperHandle.
            IsDirectBinding = (GetType().Assembly == global::ApiDefinition.Messaging.this_assembly);
            if (IsDirectBinding)
            {
                // Direct case: "init" goes straight to Handle, the native RTCVideoSource.
                InitializeHandle(global::ApiDefinition.Messaging.IntPtr_objc_msgSend(this.Handle, Selector.GetHandle("init")), "init");
            }
            else
            {
                // Subclass case: "init" goes to the superclass through SuperHandle.
                InitializeHandle(global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper(this.SuperHandle, Selector.GetHandle("init")), "init");
            }
        }

        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        protected RTCVideoSource(NSObjectFlag t) : base(t)
        {
            // The same assembly check decides later message dispatch for instances built through
            // this subclass hook.
            IsDirectBinding = (GetType().Assembly == global::ApiDefinition.Messaging.this_assembly);
        }

        [global::ObjCRuntime.BindingImpl(global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        protected internal RTCVideoSource(global::ObjCRuntime.NativeHandle handle) : base(handle)
        {
            // An existing handle is adopted, and IsDirectBinding uses the same rule as the public
            // constructor.
            IsDirectBinding = (GetType().Assembly == global::ApiDefinition.Messaging.this_assembly);
        }

        /// <summary>Class handle</summary>
        internal static new IntPtr class_ptr;

        static RTCVideoSource()
        {
            // The native class is looked up by name once, on first use of the type, and cached in
            // class_ptr for ClassHandle.
            class_ptr = global::ObjCRuntime.Class.GetHandle("RTCVideoSource");
        }

        /// <summary>
        /// Builds a managed RTCVideoSource around an existing handle through the handle
        /// constructor.
        /// </summary>
        public static global::Foundation.NSObject _Xamarin_ConstructNSObject(global::ObjCRuntime.NativeHandle nativeHandle)
        {
            return new global::Terminus.NativeHelper.RTCVideoSource(nativeHandle);
        }

        /// <summary>
        /// Releases the passed-in reference only when owns is true, otherwise it leaves the
        /// reference count alone.
        /// </summary>
        public static global::ObjCRuntime.INativeObject _Xamarin_ConstructINativeObject(global::ObjCRuntime.NativeHandle nativeHandle, bool owns)
        {
            var ret = new global::Terminus.NativeHelper.RTCVideoSource(nativeHandle);
            if (owns)
            {
                global::ObjCRuntime.Runtime.TryReleaseINativeObject(ret);
            }

            return ret;
        }
    }
}
