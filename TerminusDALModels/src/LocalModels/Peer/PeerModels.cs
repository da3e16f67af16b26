/*
 * Signalling records: an envelope routes a typed message from Src to Dst, and its payload may
 * carry a session description or connection candidate for one ConnectionId.
 */
namespace Terminus.DAL.Models.LocalModels.Peer
{

	public sealed record PeerEnvelopeDto(
	    string Type,
	    string Src,
	    string Dst,
	    PeerMediaPayloadDto? Payload
	);

	public sealed record PeerMediaPayloadDto(
	    string? Type,
		string ConnectionId,
	    PeerSdpDto? Sdp,
	    PeerCandidateDto? Candidate,
		string Browser
	);
	
	public sealed record PeerSdpDto(
	    string Type,
	    string Sdp
	);

	public sealed record PeerCandidateDto(
	    string Candidate,
	    string SdpMid,
	    int? SdpMLineIndex,
	    string? UsernameFragment
	);
}
