using System;
using Foundation;
using ObjCRuntime;
using CoreGraphics;
using UIKit;
using CoreMedia;
using AVFoundation;
using CoreVideo;
namespace Terminus.NativeHelper {
	// @interface RTCPeerConnection : NSObject
	[BaseType (typeof(NSObject))]
	interface RTCPeerConnection {
		// -(BOOL)addIceCandidate:(RTCIceCandidate * _Nonnull)candidate;
		[Export ("addIceCandidate:")]
		bool AddIceCandidate (RTCIceCandidate candidate);

		// -(RTCRtpSender * _Nullable)addTrack:(id _Nonnull)track streamIds:(NSArray<NSString *> * _Nonnull)streamIds;
		[Export ("addTrack:streamIds:")]
		[return: NullAllowed]
		RTCRtpSender AddTrack (NSObject track, string[] streamIds);

		// -(void)answerForConstraints:(RTCMediaConstraints * _Nonnull)constraints completionHandler:(void (^ _Nonnull)(RTCSessionDescription * _Nonnull, NSError * _Nonnull))completionHandler;
		[Export ("answerForConstraints:completionHandler:")]
		void Answer (RTCMediaConstraints constraints, Action<RTCSessionDescription, NSError> completionHandler);

		// -(void)close;
		[Export ("close")]
		void Close ();

		// -(void)statisticsWithCompletionHandler:(void (^ _Nonnull)(RTCStatisticsReport * _Nonnull))completionHandler;
		[Export ("statisticsWithCompletionHandler:")]
		void GetStats (Action<RTCStatisticsReport> completionHandler);

		// -(void)offerForConstraints:(RTCMediaConstraints * _Nonnull)constraints completionHandler:(void (^ _Nonnull)(RTCSessionDescription * _Nullable, NSError * _Nullable))completionHandler;
		[Export ("offerForConstraints:completionHandler:")]
		void Offer (RTCMediaConstraints constraints, Action<RTCSessionDescription, NSError> completionHandler);

		// -(void)setLocalDescription:(RTCSessionDescription * _Nonnull)sdp completionHandler:(void (^ _Nonnull)(NSError * _Nullable))completionHandler;
		[Export ("setLocalDescription:completionHandler:")]
		void SetLocalDescription (RTCSessionDescription sdp, Action<NSError> completionHandler);

		// -(void)setRemoteDescription:(RTCSessionDescription * _Nonnull)sdp completionHandler:(void (^ _Nonnull)(NSError * _Nullable))completionHandler;
		[Export ("setRemoteDescription:completionHandler:")]
		void SetRemoteDescription (RTCSessionDescription sdp, Action<NSError> completionHandler);

		// @property (readonly, assign, nonatomic) RTCIceConnectionState iceConnectionState;
		[Export ("iceConnectionState")]
		RTCIceConnectionState IceConnectionState { get; }

		// @property (readonly, assign, nonatomic) RTCIceGatheringState iceGatheringState;
		[Export ("iceGatheringState")]
		RTCIceGatheringState IceGatheringState { get; }

		// @property (readonly, assign, nonatomic) RTCSignalingState signalingState;
		[Export ("signalingState")]
		RTCSignalingState SignalingState { get; }
	}

	interface IRTCPeerConnectionDelegate {}

	// @protocol RTCPeerConnectionDelegate <NSObject>
	[Protocol]
	[BaseType (typeof(NSObject))]
	interface RTCPeerConnectionDelegate
	{
		// @optional -(void)peerConnection:(RTCPeerConnection * _Nonnull)peerConnection didChangeSignalingState:(RTCSignalingState)stateChanged;
		[Export ("peerConnection:didChangeSignalingState:")]
		void DidChangeSignalingState (RTCPeerConnection peerConnection, RTCSignalingState stateChanged);

		// @optional -(void)peerConnection:(RTCPeerConnection * _Nonnull)peerConnection didChangeIceConnectionState:(RTCIceConnectionState)newState;
		[Export ("peerConnection:didChangeIceConnectionState:")]
		void DidChangeIceConnectionState (RTCPeerConnection peerConnection, RTCIceConnectionState newState);

		// @optional -(void)peerConnection:(RTCPeerConnection * _Nonnull)peerConnection didChangeIceGatheringState:(RTCIceGatheringState)newState;
		[Export ("peerConnection:didChangeIceGatheringState:")]
		void DidChangeIceGatheringState (RTCPeerConnection peerConnection, RTCIceGatheringState newState);

		// @optional -(void)peerConnection:(RTCPeerConnection * _Nonnull)peerConnection didGenerateIceCandidate:(RTCIceCandidate * _Nonnull)candidate;
		[Export ("peerConnection:didGenerateIceCandidate:")]
		void DidGenerateIceCandidate (RTCPeerConnection peerConnection, RTCIceCandidate candidate);

		// @optional -(void)peerConnectionShouldNegotiate:(RTCPeerConnection * _Nonnull)peerConnection;
		[Export ("peerConnectionShouldNegotiate:")]
		void PeerConnectionShouldNegotiate (RTCPeerConnection peerConnection);

		// @optional -(void)peerConnection:(RTCPeerConnection * _Nonnull)peerConnection didAddStream:(RTCMediaStream * _Nonnull)stream;
		[Export ("peerConnection:didAddStream:")]
		void DidAddStream (RTCPeerConnection peerConnection, RTCMediaStream stream);

		// @optional -(void)peerConnection:(RTCPeerConnection * _Nonnull)peerConnection didRemoveStream:(RTCMediaStream * _Nonnull)stream;
		[Export ("peerConnection:didRemoveStream:")]
		void DidRemoveStream (RTCPeerConnection peerConnection, RTCMediaStream stream);

		// @optional -(void)peerConnection:(RTCPeerConnection * _Nonnull)peerConnection didAddReceiver:(RTCRtpReceiver * _Nonnull)receiver streams:(NSArray<RTCMediaStream *> * _Nonnull)streams;
		[Export ("peerConnection:didAddReceiver:streams:")]
		void DidAddReceiver (RTCPeerConnection peerConnection, RTCRtpReceiver receiver, RTCMediaStream[] streams);
	}
}
