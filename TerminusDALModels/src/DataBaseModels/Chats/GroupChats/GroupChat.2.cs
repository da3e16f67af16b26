/*
 * Holds one group chat as a stored entity that also tells a bound interface when it changes. Each
 * setter returns early on an equal value, stores the new one and raises PropertyChanged for itself
 * and for each computed property that reads it. That way LastMessage and DisplayTimestamp refresh
 * when messages, timestamps or status change. DisplayTimestamp picks the time shown for the chat
 * from the newest message, the update time or the creation time.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Terminus.DAL.Models.App.Enums;

namespace Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;

public class GroupChat : INotifyPropertyChanged
{
	[Key, ]
	public Guid Id { get; set; }
	
	public virtual List<GroupChatInvite>? Invites { get; set; } = [];
	public virtual List<GroupChatParticipantUser>? Participants { get; set; }
	/// <summary>
	/// The setter turns a null assignment into an empty list, so the getter's null-forgiving read
	/// holds. Adding to the existing list raises no event; only assigning a new list refreshes the
	/// bound LastMessage and DisplayTimestamp.
	/// </summary>
	private List<GroupChatMessage>? _messages = [];
	public virtual List<GroupChatMessage>? Messages
	{
	    get => _messages!;
	    set
	    {
	        _messages = value ?? [];   // ensure non-null
    
	        OnPropertyChanged(nameof(Messages));
	        OnPropertyChanged(nameof(LastMessage));
	        OnPropertyChanged(nameof(DisplayTimestamp));
	    }
	}
	
	private string _name;
	public string Name
	{
		get => _name;
		set 
		{ 
			if (_name == value) return; 
			_name = value; 
			OnPropertyChanged(nameof(Name)); 
		}
	}
	
	// Helper property for UI binding
	// Used when we get the message from the base user
	public string ParticipantPublicKey { get; set; } = string.Empty;
	
	private DateTime _createdAt;
	public DateTime CreatedAt
	{
		get => _createdAt;
		set 
		{ 
			if (_createdAt == value) return; 
			_createdAt = value; 
			OnPropertyChanged(nameof(CreatedAt)); 
			OnPropertyChanged(nameof(DisplayTimestamp));
		}
	}
	
	private DateTime? _updatedAt;
	public DateTime? UpdatedAt
	{
		get => _updatedAt;
		set 
		{ 
			if (_updatedAt == value) return; 
			_updatedAt = value; 
			OnPropertyChanged(nameof(UpdatedAt)); 
			OnPropertyChanged(nameof(DisplayTimestamp));
		}
	}
	
	private DateTime? _deletedAt;
	public DateTime? DeletedAt
	{
		get => _deletedAt;
		set 
		{ 
			if (_deletedAt == value) return; 
			_deletedAt = value; 
			OnPropertyChanged(nameof(DeletedAt)); 
			OnPropertyChanged(nameof(DisplayTimestamp));
		}
	}
	
	private bool _updatedChat;
	public bool UpdatedChat
	{
		get => _updatedChat;
		set 
		{ 
			if (_updatedChat == value) return; 
			_updatedChat = value; 
			OnPropertyChanged(nameof(UpdatedChat)); 
		}
	}
	
	public Guid? CreatorId { get; set; }
	
	public Guid? ChatOwnerId { get; set; }
		
	
	private ChatStatus _chatStatus = ChatStatus.Accepted;
	public ChatStatus ChatStatus
	{
		get => _chatStatus;
		set 
		{ 
			if (_chatStatus == value) return; 
			_chatStatus = value; 
			OnPropertyChanged(nameof(ChatStatus)); 
			OnPropertyChanged(nameof(DisplayTimestamp));
		}
	}

	
	public StateStatus? StateStatus { get; set; }
	// Helper to get the latest message, useful for UI binding
	public GroupChatMessage? LastMessage => Messages?.OrderByDescending(m => m.SentAt).FirstOrDefault();
	
	/// <summary>
	/// For an accepted chat or the enum's default status, falls back from the newest message's
	/// SentAt to UpdatedAt to CreatedAt: with no messages and UpdatedAt null, CreatedAt is shown.
	/// Any other status yields DateTime.MinValue.
	/// </summary>
	public DateTime DisplayTimestamp
	{
		get
		{
			if (ChatStatus == ChatStatus.Accepted || ChatStatus == default)
			{
				return LastMessage?.SentAt ?? UpdatedAt ?? CreatedAt;
			}
			return DateTime.MinValue; // show nothing
		}
	}
	
	public event PropertyChangedEventHandler? PropertyChanged;
	protected virtual void OnPropertyChanged(string propertyName) => 
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
