/*
 * Wraps a native media stream and exposes its audio and video tracks as managed arrays. The
 * no-argument constructor sets IsDirectBinding first and then sends init either to the object or
 * to its superclass. Both track getters repeat that same choice on every read. Each read builds a
 * new managed array from the native one, so the result is a snapshot, and changes to it do not
 * reach the stream.
 */
using System.ComponentModel;
using CoreFoundation;
using Foundation;
using ObjCRuntime;

namespace Terminus.NativeHelper {
	/// <summary>WebRTC media stream.</summary>
	[Register("RTCMediaStream", true)]
	public class RTCMediaStream : NSObject {
		/// <summary>
		/// Looked up by name once and returned by ClassHandle for every instance.
		/// </summary>
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		static readonly NativeHandle class_ptr = Class.GetHandle ("RTCMediaStream");

		/// <inheritdoc />
		public override NativeHandle ClassHandle => class_ptr;

		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected RTCMediaStream (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected internal RTCMediaStream (NativeHandle handle) : base (handle)
		{
			// Used when the runtime wraps a stream that already exists natively, so later sends
			// still take the right path.
			IsDirectBinding = GetType().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		[Export ("init")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public RTCMediaStream () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType().Assembly == global::ApiDefinition.Messaging.this_assembly;
			// A managed subclass from another assembly takes the superclass path, so a C# override
			// of init is not re-entered.
			if (IsDirectBinding)
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			else
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
		}

		/// <summary>Audio tracks associated with the stream</summary>
		/// <value>An <see cref="T:Terminus.NativeHelper.RTCAudioTrack" /> array.</value>
		[Export ("audioTracks")]
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual RTCAudioTrack[] AudioTracks {
			get {
				if (IsDirectBinding) {
					// The native array is read without being released, since the getter does not
					// own it. Each element is wrapped as an RTCAudioTrack, so a stream holding one
					// audio track gives a one-element array.
					return CFArray.ArrayFromHandle<RTCAudioTrack> (global::ApiDefinition.Messaging.NativeHandle_objc_msgSend (this.Handle, Selector.GetHandle ("audioTracks")), false);
				} else {
					return CFArray.ArrayFromHandle<RTCAudioTrack> (global::ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("audioTracks")), false);
				}
			}
		}

		/// <summary>Video tracks associated with the stream</summary>
		/// <value>An <see cref="T:Terminus.NativeHelper.RTCVideoTrack" /> array.</value>
		[Export ("videoTracks")]
		[global::ObjCRuntime.BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual RTCVideoTrack[] VideoTracks {
			get {
				// Works the same way as AudioTracks, with elements wrapped as RTCVideoTrack. Every
				// read sends a new message and builds a new array.
				if (IsDirectBinding)
					return CFArray.ArrayFromHandle<RTCVideoTrack> (global::ApiDefinition.Messaging.NativeHandle_objc_msgSend (this.Handle, Selector.GetHandle ("videoTracks")), false);
				else
					return CFArray.ArrayFromHandle<RTCVideoTrack> (global::ApiDefinition.Messaging.NativeHandle_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("videoTracks")), false);
			}
		}
	}
}
