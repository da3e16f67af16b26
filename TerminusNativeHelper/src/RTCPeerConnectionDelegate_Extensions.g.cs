//
// RTCPeerConnectionDelegate_Extensions.g.cs: Auto-generated bindings. DO NOT EDIT.
//

using System;

using CoreFoundation;
using Foundation;
using ObjCRuntime;
using UIKit;
using AVFoundation;
using CoreMedia;
using Security;
using CallKit;
using AppTrackingTransparency;
using CoreGraphics;
using Metal;
using MetalKit;
using SceneKit;

namespace Terminus.NativeHelper {
	public static class RTCPeerConnectionDelegate_Extensions
	{
		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public static void DidChangeSignalingState (this IRTCPeerConnectionDelegate This, RTCPeerConnection peerConnection, RTCSignalingState stateChanged)
		{
			var native_peerConnection = peerConnection.GetNonNullHandle (nameof (peerConnection));
			ApiDefinition.Messaging.void_objc_msgSend_NativeHandle_IntPtr (This.Handle, Selector.GetHandle ("peerConnection:didChangeSignalingState:"), native_peerConnection, (nint) (long) stateChanged);
			GC.KeepAlive (This);
			GC.KeepAlive (peerConnection);
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public static void DidChangeIceConnectionState (this IRTCPeerConnectionDelegate This, RTCPeerConnection peerConnection, RTCIceConnectionState newState)
		{
			var native_peerConnection = peerConnection.GetNonNullHandle (nameof (peerConnection));
			ApiDefinition.Messaging.void_objc_msgSend_NativeHandle_IntPtr (This.Handle, Selector.GetHandle ("peerConnection:didChangeIceConnectionState:"), native_peerConnection, (nint) (long) newState);
			GC.KeepAlive (This);
			GC.KeepAlive (peerConnection);
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public static void DidChangeIceGatheringState (this IRTCPeerConnectionDelegate This, RTCPeerConnection peerConnection, RTCIceGatheringState newState)
		{
			var native_peerConnection = peerConnection.GetNonNullHandle (nameof (peerConnection));
			ApiDefinition.Messaging.void_objc_msgSend_NativeHandle_IntPtr (This.Handle, Selector.GetHandle ("peerConnection:didChangeIceGatheringState:"), native_peerConnection, (nint) (long) newState);
			GC.KeepAlive (This);
			GC.KeepAlive (peerConnection);
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public static void DidGenerateIceCandidate (this IRTCPeerConnectionDelegate This, RTCPeerConnection peerConnection, RTCIceCandidate candidate)
		{
			var native_peerConnection = peerConnection.GetNonNullHandle (nameof (peerConnection));
			var native_candidate = candidate.GetNonNullHandle (nameof (candidate));
			ApiDefinition.Messaging.void_objc_msgSend_NativeHandle_NativeHandle (This.Handle, Selector.GetHandle ("peerConnection:didGenerateIceCandidate:"), native_peerConnection, native_candidate);
			GC.KeepAlive (This);
			GC.KeepAlive (peerConnection);
			GC.KeepAlive (candidate);
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public static void PeerConnectionShouldNegotiate (this IRTCPeerConnectionDelegate This, RTCPeerConnection peerConnection)
		{
			var native_peerConnection = peerConnection.GetNonNullHandle (nameof (peerConnection));
			ApiDefinition.Messaging.void_objc_msgSend_NativeHandle (This.Handle, Selector.GetHandle ("peerConnectionShouldNegotiate:"), native_peerConnection);
			GC.KeepAlive (This);
			GC.KeepAlive (peerConnection);
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public static void DidAddStream (this IRTCPeerConnectionDelegate This, RTCPeerConnection peerConnection, RTCMediaStream stream)
		{
			var native_peerConnection = peerConnection.GetNonNullHandle (nameof (peerConnection));
			var native_stream = stream.GetNonNullHandle (nameof (stream));
			ApiDefinition.Messaging.void_objc_msgSend_NativeHandle_NativeHandle (This.Handle, Selector.GetHandle ("peerConnection:didAddStream:"), native_peerConnection, native_stream);
			GC.KeepAlive (This);
			GC.KeepAlive (peerConnection);
			GC.KeepAlive (stream);
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public static void DidRemoveStream (this IRTCPeerConnectionDelegate This, RTCPeerConnection peerConnection, RTCMediaStream stream)
		{
			var native_peerConnection = peerConnection.GetNonNullHandle (nameof (peerConnection));
			var native_stream = stream.GetNonNullHandle (nameof (stream));
			ApiDefinition.Messaging.void_objc_msgSend_NativeHandle_NativeHandle (This.Handle, Selector.GetHandle ("peerConnection:didRemoveStream:"), native_peerConnection, native_stream);
			GC.KeepAlive (This);
			GC.KeepAlive (peerConnection);
			GC.KeepAlive (stream);
		}

		[BindingImpl (BindingImplOptions.GeneratedCode | BindingImplOptions.Optimizable)]
		public static void DidAddReceiver (this IRTCPeerConnectionDelegate This, RTCPeerConnection peerConnection, RTCRtpReceiver receiver, RTCMediaStream [] streams)
		{
			var native_peerConnection = peerConnection.GetNonNullHandle (nameof (peerConnection));
			var native_receiver = receiver.GetNonNullHandle (nameof (receiver));
			if (streams is null)
				ObjCRuntime.ThrowHelper.ThrowArgumentNullException (nameof (streams));
			using var __arr_streams = NSArray.FromNSObjects<RTCMediaStream> (streams);
			ApiDefinition.Messaging.void_objc_msgSend_NativeHandle_NativeHandle_NativeHandle (This.Handle, Selector.GetHandle ("peerConnection:didAddReceiver:streams:"), native_peerConnection, native_receiver, __arr_streams.Handle);
			GC.KeepAlive (This);
			GC.KeepAlive (peerConnection);
			GC.KeepAlive (receiver);
		}
	}
}
