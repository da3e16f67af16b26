/*
 * Models a group chat with its participants, messages and invites, and notifies listeners when
 * ChatStatus changes. LastMessage and DisplayTimestamp are computed on every read from Messages
 * and the stored dates, so they follow the current list.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.LocalModels.User;

namespace Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;

public class GroupChat : INotifyPropertyChanged
{
   [Key] public Guid Id { get; set; }
   public virtual List<GroupChatParticipantUser> Participants { get; set; }
   public virtual List<GroupChatMessage> Messages { get; set; } = new();
   public virtual List<GroupChatInvite> Invites { get; set; } = new();
   public string? Name { get; set; }
   public DateTime CreatedAt { get; set; }
   public DateTime? UpdatedAt { get; set; }
   public DateTime? DeletedAt { get; set; }
   public bool UpdatedChat { get; set; }
   public Guid? CreatorId { get; set; }
   public Guid? ChatOwnerId { get; set; }

   /// <summary>
   /// Starts as Accepted, so a new chat takes the accepted branch of DisplayTimestamp.
   /// </summary>
   private ChatStatus _chatStatus = ChatStatus.Accepted;

   public ChatStatus ChatStatus
   {
      get => _chatStatus;
      set
      {
         // Only a real change raises PropertyChanged, so assigning the same value stays silent.
         if (_chatStatus != value)
         {
            _chatStatus = value;
            OnPropertyChanged(nameof(ChatStatus));
         }
      }
   }

   public StateStatus? StateStatus { get; set; }

   public string ParticipantPublicKey { get; set; } = String.Empty;

   /// <summary>
   /// Sorts all messages on each access; an empty list yields null.
   /// </summary>
   public GroupChatMessage? LastMessage =>
      Messages
         .OrderByDescending(m => m.SentAt)
         .FirstOrDefault();

   public event PropertyChangedEventHandler? PropertyChanged;

   protected virtual void OnPropertyChanged(string propertyName)
   {
      Console.WriteLine("Property " + propertyName);
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
   }



   public DateTime DisplayTimestamp
   {
      get
      {
         // Example: an accepted chat with no messages and a null UpdatedAt returns CreatedAt; a
         // status other than Accepted or the default returns DateTime.MinValue.
         if (ChatStatus == ChatStatus.Accepted || ChatStatus == default)
         {
            return LastMessage?.SentAt ?? UpdatedAt ?? CreatedAt;
         }
         return DateTime.MinValue;
      }
   }
}
