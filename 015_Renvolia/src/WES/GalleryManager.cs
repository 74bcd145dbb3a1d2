/*
 * Builds the list of users shown in a gallery, from a directory search when a search string is
 * given and from a device usage history otherwise. Both paths cut the result to maxUsers and pass
 * each entry through one of two ToGalleryUser overloads. These HTML-encode the user's fields into
 * a WesGalleryUser record, then fill its primary and secondary display fields through GetField.
 * The context is used only to reach the directory for the search domain, and the static log sink
 * records failed account lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvolia.Authentication;
using Renvolia.Authentification;
using Renvolia.Diagnostics;
using Renvolia.Web;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Queues;

namespace Renvolia.WES
{
    public class GalleryManager
    {
        public WatchdocContext Context { get; }

        public GalleryManager(WatchdocContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Returns null when no search is given and deviceUsageHistory is null, but an empty list
        /// when an account search finds no user, so callers must handle both. A maxUsers of zero or
        /// less makes Take yield an empty list.
        /// </summary>
        public List<Models.WesGalleryUser> GetGallery(int maxUsers, List<QueueUserEntry> deviceUsageHistory, string search, Models.WesGalleryUserListSorting sort, SearchType searchType, SearchAttributes searchAttributes, Models.Field mainField, Models.Field secondaryField, string domain, CancellationToken ct)
        {
            if (!string.IsNullOrEmpty(search))
            { // Search request
                // The directory is resolved from the domain argument on every search, and an
                // unknown domain throws instead of giving an empty result.
                var directory = Context.Authentication.GetDirectory(domain, false);
                if (directory is null)
                {
                    throw new InvalidOperationException($"Could not find directory[{domain}]");
                }
                List<UserInfo> searchResults;
                switch (searchType)
                {
                    case SearchType.Ldap:
                        // Perform a ldap search
                        searchResults = directory.SearchUser(search, searchAttributes);
                        break;
                    case SearchType.AccountSearch:
                        // Perform an exact search
                        UserInfo userInfo = default;

                        // A lookup failure of any exception type is logged as a warning and not
                        // rethrown, so the search carries on with userInfo left at its default.
                        try
                        {
                            userInfo = directory.GetUserInfo(search, LoginOptions.None);
                        }
                        catch (Exception ex)
                        {
                            if (Sioux.IsWarning) 
                                Sioux.Warning($"Caught ArgumentException while searching for user: Search value:{search} and directory {directory.Id}: {ex.Message}");
                        }

                        // An empty or missing user name counts as no exact match, so an empty list
                        // is returned instead of a one-entry list.
                        if (string.IsNullOrEmpty(userInfo.User))
                        {
                            return new List<Models.WesGalleryUser>();
                        }
                        searchResults = new List<UserInfo>() { userInfo };
                        break;
                    default:
                        // should not occur
                        throw new NotImplementedException($"SearchType[{searchType}] is not implemented!");
                }

                return searchResults
                    .Take(maxUsers)
                    .Select(user => ToGalleryUser(user, mainField, secondaryField))
                    .ToList();
            }
            else
            {
                if (deviceUsageHistory is null)
                {
                    return null;
                }

                switch (sort)
                {
                    // Smart and LastConnection both put the most recently seen users first by
                    // LastDate before the limit applies. For example, with maxUsers 2 and entries
                    // seen oldest, newest and in between, the result is the newest entry, then the
                    // one in between.
                    case Models.WesGalleryUserListSorting.Smart:
                        return deviceUsageHistory
                            .OrderByDescending(u => u.LastDate)
                            .Take(maxUsers)
                            .Select(user => ToGalleryUser(user, mainField, secondaryField))
                            .ToList();
                    case Models.WesGalleryUserListSorting.LastConnection:
                        return deviceUsageHistory
                            .OrderByDescending(u => u.LastDate)
                            .Take(maxUsers)
                            .Select(user => ToGalleryUser(user, mainField, secondaryField))
                            .ToList();
                    case Models.WesGalleryUserListSorting.Frequency:
                        // Descending Usages; OrderByDescending is stable, so ties keep history order.
                        return deviceUsageHistory
                            .OrderByDescending(u => u.Usages)
                            .Take(maxUsers)
                            .Select(user => ToGalleryUser(user, mainField, secondaryField))
                            .ToList();
                    default:
                        throw new NotSupportedException($"Gallery sort by '{sort}' is not supported.");
                }
            }
        }

        private Models.WesGalleryUser ToGalleryUser(UserInfo user, Models.Field mainField, Models.Field secondaryField)
        {
            // Every field is HTML-encoded here, so the values GetField copies into PrimaryField
            // and SecondaryField are already encoded.
            Models.WesGalleryUser galleryUser = new()
            {
                Id = HtmlEncoder.Encode(user.User),
                Account = HtmlEncoder.Encode(user.Account),
                Email = HtmlEncoder.Encode(user.Email),
                Fullname = HtmlEncoder.Encode(user.FullName),
                Pseudo = HtmlEncoder.Encode(user.NickName),
                Domain = HtmlEncoder.Encode(user.Domain),
            };

            // The display fields are set in a second step with a with-expression because GetField
            // reads from the record built just above.
            galleryUser = galleryUser with
            {
                PrimaryField = GetField(mainField, galleryUser),
                SecondaryField = GetField(secondaryField, galleryUser),
            };

            return galleryUser;
        }

        private Models.WesGalleryUser ToGalleryUser(QueueUserEntry user, Models.Field mainField, Models.Field secondaryField)
        {
            // UserAccount is split into the domain and login outputs. The parsed domain fills
            // Domain, and the login is used only when there is no aliased account.
            Token.ParseAccount(user.UserAccount, out var domain, out var login);

            // Id prefers the aliased account and falls back to the parsed login. Fullname falls
            // back to the aliased account when FullName is empty, so an aliased user with no full
            // name shows the alias for both.
            Models.WesGalleryUser galleryUser = new()
            {
                Id = string.IsNullOrEmpty(user.AliasedAccount) ? HtmlEncoder.Encode(login) : HtmlEncoder.Encode(user.AliasedAccount),
                Account = HtmlEncoder.Encode(user.UserAccount),
                Email = HtmlEncoder.Encode(user.Email),
                Fullname = string.IsNullOrEmpty(user.FullName) ? HtmlEncoder.Encode(user.AliasedAccount) : HtmlEncoder.Encode(user.FullName),
                Pseudo = HtmlEncoder.Encode(user.Pseudo),
                Domain = HtmlEncoder.Encode(domain),
                AliasDomain = HtmlEncoder.Encode(user.AliasedDomain),
            };

            galleryUser = galleryUser with
            {
                PrimaryField = GetField(mainField, galleryUser),
                SecondaryField = GetField(secondaryField, galleryUser),
            };

            return galleryUser;
        }

        /// <summary>
        /// Maps a field choice to the matching already-encoded property and turns null into an
        /// empty string. The none choice always yields an empty string, and an unknown value
        /// throws.
        /// </summary>
        private string GetField(Models.Field field, Models.WesGalleryUser info)
        {
            switch (field)
            {
                case Models.Field.login:
                    return info.Id ?? "";
                case Models.Field.email:
                    return info.Email ?? "";
                case Models.Field.fullname:
                    return info.Fullname ?? "";
                case Models.Field.domain:
                    return info.Domain ?? "";
                case Models.Field.none:
                    return "";
                default:
                    throw new NotSupportedException($"Gallery field: {field} is not supported.");
            }
        }


        /// <summary>
        /// Log sink used for the warning written when an exact account lookup fails.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(GalleryManager));

    }
}
