/*
 * Turns one liveChatMessage item into either a removal, a chat line, or an end-of-chat signal on
 * the stream sink. Deletions and retractions remove by message id, a ban removes by author channel
 * id, and text, super chat, super sticker, new sponsor and milestone items become a ChatLine.
 * TruncateText cleans and caps every displayed string, Timestamp prefers the item's publish time
 * over the clock, and types not handled here are ignored.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Localization;
using RaceOverlay.Streaming;

namespace TwitchAuth;

/// <summary>
/// Translates YouTube liveChatMessage JSON into chat lines and removals on a
/// stream sink. Display text passes through sanitization here.
/// </summary>
internal static class ChatMessageParser
{
  /// <summary>
  /// Character limits applied by TruncateText to the message body, author name and the amount or
  /// membership detail.
  /// </summary>
  public const int MaxMessageLength = 500;
  public const int MaxNameLength = 40;
  public const int MaxDetailLength = 24;

  /// <summary>
  /// Background colours chosen from the author's owner and sponsor flags.
  /// </summary>
  public const uint OwnerColor = 0xFF_D6_00;
  public const uint MemberColor = 0x5E_84_F1;

  /// <summary>
  /// Translates one liveChatMessage item onto the sink. Returns true only for
  /// the item type that ends the chat; every other item returns false.
  /// </summary>
  public static bool HandleChatEvent(JsonElement item, IStreamSink sink, TimeProvider clock)
  {
    JsonElement snippet = JsonHelpers.GetProperty(item, Labels.ApiFieldSnippet());
    string? type = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(snippet, Labels.ApiFieldType()));
    string? id = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(item, Labels.ApiFieldId()));

    if (type == Labels.SnippetTypeChatEnded())
    {
      return true;
    }

    if (type == Labels.SnippetTypeMessageDeleted())
    {
      string? messageId = JsonHelpers.GetStringValue(
        JsonHelpers.GetProperty(JsonHelpers.GetProperty(snippet, Labels.ApiFieldMessageDeletedDetails()), Labels.ApiFieldDeletedMessageId())
      );
      // A missing or empty id sends no removal, so Remove is never called with both ids null.
      if (messageId is { Length: > 0 })
      {
        sink.Remove(Platform.YouTube, messageId, null);
      }

      return false;
    }

    if (type == Labels.SnippetTypeMessageRetracted())
    {
      string? messageId = JsonHelpers.GetStringValue(
        JsonHelpers.GetProperty(JsonHelpers.GetProperty(snippet, Labels.ApiFieldMessageRetractedDetails()), Labels.ApiFieldRetractedMessageId())
      );
      if (messageId is { Length: > 0 })
      {
        sink.Remove(Platform.YouTube, messageId, null);
      }

      return false;
    }

    if (type == Labels.SnippetTypeUserBanned())
    {
      string? userId = JsonHelpers.GetStringValue(
        JsonHelpers.GetProperty(
          JsonHelpers.GetProperty(JsonHelpers.GetProperty(snippet, Labels.ApiFieldUserBannedDetails()), Labels.ApiFieldBannedUserDetails()),
          Labels.ApiFieldChannelId()
        )
      );
      if (userId is { Length: > 0 })
      {
        // The null message id together with a user id asks the sink to remove by author rather
        // than by message.
        sink.Remove(Platform.YouTube, null, userId);
      }

      return false;
    }

    string? message;
    string? superText = null;

    if (type == Labels.SnippetTypeText())
    {
      // The top-level display message is preferred, with the text message details used only when
      // it is not a string.
      message = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(snippet, Labels.ApiFieldDisplayMessage()))
        ?? JsonHelpers.GetStringValue(
          JsonHelpers.GetProperty(JsonHelpers.GetProperty(snippet, Labels.ApiFieldTextMessageDetails()), Labels.ApiFieldMessageText())
        );
    }
    else if (type == Labels.SnippetTypeSuperChat())
    {
      JsonElement details = JsonHelpers.GetProperty(snippet, Labels.ApiFieldSuperChatDetails());
      superText = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(details, Labels.ApiFieldAmountDisplayString()));
      message = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(details, Labels.ApiFieldUserComment()));
    }
    else if (type == Labels.SnippetTypeSuperSticker())
    {
      JsonElement details = JsonHelpers.GetProperty(snippet, Labels.ApiFieldSuperStickerDetails());
      superText = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(details, Labels.ApiFieldAmountDisplayString()));
      message = JsonHelpers.GetStringValue(
        JsonHelpers.GetProperty(JsonHelpers.GetProperty(details, Labels.ApiFieldSuperStickerMetadata()), Labels.ApiFieldAltText())
      );
    }
    else if (type == Labels.SnippetTypeNewSponsor())
    {
      // A new sponsor yields a line even with no message, because its membership detail alone
      // passes the emptiness check.
      superText = Labels.MembershipLabel();
      message = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(snippet, Labels.ApiFieldDisplayMessage()));
    }
    else if (type == Labels.SnippetTypeMemberMilestone())
    {
      superText = Labels.MembershipLabel();
      string? comment = JsonHelpers.GetStringValue(
        JsonHelpers.GetProperty(JsonHelpers.GetProperty(snippet, Labels.ApiFieldMemberMilestoneChatDetails()), Labels.ApiFieldUserComment())
      );
      // An empty milestone comment counts as absent, so the display message is shown instead.
      message = comment is { Length: > 0 }
        ? comment
        : JsonHelpers.GetStringValue(JsonHelpers.GetProperty(snippet, Labels.ApiFieldDisplayMessage()));
    }
    else
    {
      // Unrecognised types produce nothing and do not end the chat.
      return false;
    }

    JsonElement author = JsonHelpers.GetProperty(item, Labels.ApiFieldAuthorDetails());
    // Both strings are cleaned before the emptiness check, so a message of only spaces or control
    // characters counts as empty.
    string text = TruncateText(message, MaxMessageLength);
    string detail = TruncateText(superText, MaxDetailLength);

    if (id is not { Length: > 0 } || text.Length == 0 && detail.Length == 0)
    {
      return false;
    }

    // Authors without authorDetails fall back to the snippet's channel id.
    string authorId = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(author, Labels.ApiFieldChannelId()))
      ?? JsonHelpers.GetStringValue(JsonHelpers.GetProperty(snippet, Labels.ApiFieldAuthorChannelId()))
      ?? Labels.Empty();

    // Owner takes precedence over sponsor when both flags are true; neither flag leaves the
    // background null.
    uint? background = JsonHelpers.GetBool(JsonHelpers.GetProperty(author, Labels.ApiFieldIsChatOwner()))
      ? OwnerColor
      : JsonHelpers.GetBool(JsonHelpers.GetProperty(author, Labels.ApiFieldIsChatSponsor()))
        ? MemberColor
        : null;

    sink.Chat(
      new ChatLine(
        Platform.YouTube,
        id,
        authorId,
        TruncateText(JsonHelpers.GetStringValue(JsonHelpers.GetProperty(author, Labels.ApiFieldDisplayName())), MaxNameLength),
        text,
        Timestamp(snippet, clock),
        background,
        detail.Length == 0 ? null : detail
      )
    );
    return false;
  }

  /// <summary>
  /// The message's publication time; messages without one fall back to the
  /// clock.
  /// </summary>
  private static DateTime Timestamp(JsonElement snippet, TimeProvider clock) =>
    DateTime.TryParse(
        JsonHelpers.GetStringValue(JsonHelpers.GetProperty(snippet, Labels.ApiFieldPublishedAt())),
        CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
        out DateTime published
      )
      ? published
      : clock.GetUtcNow().UtcDateTime;

  /// <summary>
  /// Makes display text safe for the overlay: tabs and line breaks become
  /// spaces, control and bidi-override characters are dropped, and the result
  /// is trimmed and cut to <paramref name="max"/> characters without splitting
  /// a surrogate pair.
  /// </summary>
  public static string TruncateText(string? s, int max)
  {
    // Null or empty input returns the empty label without allocating a builder.
    if (string.IsNullOrEmpty(s))
    {
      return Labels.Empty();
    }

    StringBuilder sb = new(Math.Min(s.Length, max + 1));

    foreach (char c in s)
    {
      // Tabs and line breaks are replaced by spaces rather than removed, so words on either side
      // stay separated.
      if (c is '\t' or '\n' or '\r')
      {
        sb.Append(' ');
      }
      else if (!char.IsControl(c) && c is < '\u202A' or > '\u202E' and < '\u2066' or > '\u2069')
      {
        // Drops char.IsControl characters and the ranges U+202A to U+202E and U+2066 to U+2069,
        // and keeps everything else.
        sb.Append(c);
      }

      // Copying stops once the builder holds max + 2 characters, so a very long input is never
      // copied whole; with max 5 and input "abcdefgh", "abcdefg" is kept.
      if (sb.Length > max + 1)
      {
        break;
      }
    }

    string trimmed = sb.ToString().Trim();

    // Trimming can bring the text back within the limit, in which case no cut is needed.
    if (trimmed.Length <= max)
    {
      return trimmed;
    }

    // If the last character kept would be a high surrogate, cutting one character earlier avoids
    // leaving half a pair; with max 5 and a high surrogate at index 4, only four characters
    // remain, and a trailing space left by the cut is trimmed.
    return (char.IsHighSurrogate(trimmed[max - 1]) ? trimmed[..(max - 1)] : trimmed[..max]).TrimEnd();
  }
}
