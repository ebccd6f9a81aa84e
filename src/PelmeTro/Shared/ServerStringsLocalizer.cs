/*
 * Serves the server's user-facing texts from two in-memory tables, Russian and English, through
 * IStringLocalizer. CreateLocalizer picks one table from the culture name, and the nested
 * Localizer looks keys up in it. An unknown key comes back as its own text, flagged as not found.
 * Some texts have a {0} slot, which the indexer with arguments fills. A new key needs an entry in
 * both tables, or one language shows the bare key.
 */
using Microsoft.Extensions.Localization;

namespace PelmeTro.Shared;

/// <summary>The server's user-facing texts in Russian (the default) and English.</summary>
public static class ServerStringsLocalizer
{
    /// <summary>
    /// Default table, used for any culture that does not start with "en".
    /// </summary>
    private static readonly Dictionary<string, string> Ru = new()
    {
        ["Agents.AlreadyExists"] = "Агент уже существует",
        ["Agents.DdoNotPublished"] = "DDO агента {0} ещё не опубликован",
        ["Agents.ImportArchiveMissing"] = "Архив агента не передан",
        ["Agents.RelocationFailed"] = "Переезд агента не удался",
        ["Agents.RelocationAdoptFailed"] = "Не удалось принять переезжающего агента",
        ["Agents.LocalNotFound"] = "Локальный агент не найден",
        ["Import.FileMissing"] = "Файл архива не передан",
        ["Invoke.BodyRequired"] = "Нужно тело запроса с типом",
        ["Invoke.ProcessFailed"] = "Не удалось обработать запрос",
        ["Handshake.OfflineDelivery"] = "Агент не в сети: приглашение будет доставлено позже",
        ["Notify.DefaultTitle"] = "Уведомление",
        ["Delivery.DeliveredTitle"] = "Сообщение для {0} доставлено",
        ["Delivery.FailedTitle"] = "Сообщение для {0} не доставлено",
    };

    /// <summary>
    /// Its keys mirror those of Ru.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["Agents.AlreadyExists"] = "Agent already exists",
        ["Agents.DdoNotPublished"] = "The DDO of agent {0} is not published yet",
        ["Agents.ImportArchiveMissing"] = "No agent archive was sent",
        ["Agents.RelocationFailed"] = "Agent relocation failed",
        ["Agents.RelocationAdoptFailed"] = "The relocating agent could not be adopted",
        ["Agents.LocalNotFound"] = "Local agent not found",
        ["Import.FileMissing"] = "No archive file was sent",
        ["Invoke.BodyRequired"] = "A request body with a type is required",
        ["Invoke.ProcessFailed"] = "The request could not be processed",
        ["Handshake.OfflineDelivery"] = "The agent is offline: the invite will be delivered later",
        ["Notify.DefaultTitle"] = "Notification",
        ["Delivery.DeliveredTitle"] = "Message to {0} delivered",
        ["Delivery.FailedTitle"] = "Message to {0} not delivered",
    };

    public static IStringLocalizer<ServerStrings> CreateLocalizer(string? culture) =>
        new Localizer(culture is not null && culture.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? En : Ru);

    private sealed class Localizer(Dictionary<string, string> texts) : IStringLocalizer<ServerStrings>
    {
        /// <summary>
        /// A missing key returns the key itself as the value, with ResourceNotFound set.
        /// </summary>
        public LocalizedString this[string name] =>
            texts.TryGetValue(name, out var value)
                ? new LocalizedString(name, value)
                : new LocalizedString(name, name, resourceNotFound: true);

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var text = this[name];
                // Formats the found text, or the key when the text is missing; e.g.
                // "Delivery.FailedTitle" with "agent-1" gives "Message to agent-1 not delivered"
                // in English.
                return new LocalizedString(name, string.Format(text.Value, arguments), text.ResourceNotFound);
            }
        }

        /// <summary>
        /// Lists every entry of the chosen table.
        /// </summary>
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
            texts.Select(kv => new LocalizedString(kv.Key, kv.Value));
    }
}
