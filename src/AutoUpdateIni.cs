/*
 * Reads an update configuration ini into a LocalUpdateIni kept in UpdateIni, keeps that file
 * current, and checks downloaded copies with a signature verifier. Load parses the general
 * section, an optional prerequisites section and any other section as a channel of product
 * entries. The query members read UpdateIni, so they return null, empty or false until Load has
 * run. EnsureUpToDate either copies a centrally controlled copy over the local file, or downloads
 * a fresh copy from the server named in the current file, verifies it with VerifySignature, copies
 * it over and reloads. Backup saves the server path and type, which GetUpdateServerUri uses to
 * rebuild a minimal file when the local one is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace weldaVo.Work.Tools
{
    /// <summary>
    /// The auto-update ini file class.
    /// </summary>
    /// <seealso cref="weldaVo.Work.Tools.WIniFile" />
    /// <seealso cref="weldaVo.Work.Tools.IAutoUpdateIni" />
    public class AutoUpdateIni : WIniFile, IAutoUpdateIni
    {
        /// <summary>
        /// The ini file name.
        /// </summary>
        private const string INI_FILE_NAME = "update.ini";

        /// <summary>
        /// The ini file name (back up).
        /// </summary>
        private const string INI_BACKUP_FILE_NAME = "LastKnownGoodUpdate.ini";

        /// <summary>
        /// The signature file name.
        /// </summary>
        private const string SIGN_FILE_NAME = "sign.txt";

        /// <summary>
        /// The certificate file name.
        /// </summary>
        private const string CERT_FILE_NAME = "pubcert.crt";

        /// <summary>
        /// The section name of general section.
        /// </summary>
        private const string SECTION_NAME_GENERAL = "general";

        /// <summary>
        /// The section name of prerequisites section.
        /// </summary>
        private const string SECTION_NAME_PREREQUISITES = "prerequisites";

        /// <summary>
        /// The section key of server.
        /// </summary>
        private const string SECTION_KEY_SERVER = "server";

        /// <summary>
        /// The section key of type.
        /// </summary>
        private const string SECTION_KEY_TYPE = "type";

        /// <summary>
        /// The section key of default channel.
        /// </summary>
        private const string SECTION_KEY_DEFAULT = "default";

        /// <summary>
        /// The section key of backend.
        /// </summary>
        private const string SECTION_KEY_BACKEND = "rest_backend";

        /// <summary>
        /// The section key of channel set.
        /// </summary>
        private const string SECTION_KEY_CHANNEL_SET = "channel_category";

        /// <summary>
        /// Gets the update ini from loading ini.
        /// </summary>
        protected LocalUpdateIni UpdateIni { get; set; }

        /// <summary>
        /// Gets or sets the value of whether to keep reading when rest backend enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [keep reading when rest backend enabled]; otherwise, <c>false</c>.
        /// </value>
        protected bool KeepReadingWhenRestBackendEnabled { get; set; }

        /// <summary>
        /// Verifies the signature.
        /// </summary>
        /// <param name="useControlCenterConfigs">if set to <c>true</c> use control center configs.</param>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool VerifySignature(bool useControlCenterConfigs)
        {
            // Directory expected to hold the ini, signature and certificate together; it is passed
            // whole to the verifier as the /root argument.
            string folder;

            // The two sources differ: the centrally controlled folder must already hold
            // update.ini, and a missing one returns false. The downloads folder throws when
            // update.ini is missing, and there the signature and certificate are fetched fresh
            // from UpdateServerUri on every call.
            if (useControlCenterConfigs)
            {
                // cc configs - use CC controlled update.ini
                folder = WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.CentralizedConfigs);

                if (!WorkFile.Exists(Path.Combine(folder, INI_FILE_NAME)))
                {
                    Log.Error($"cannot verify {INI_FILE_NAME}, reason: file is missing");

                    return false;
                }
            }
            else
            {
                // normal scanned under cloud downloads dir
                folder = WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdaterDownloads);

                if (!WorkDirectory.Exists(folder))
                {
                    WorkDirectory.CreateDirectory(folder);
                }

                if (!WorkFile.Exists(Path.Combine(folder, INI_FILE_NAME)))
                {
                    throw new InvalidOperationException($"missing downloaded {INI_FILE_NAME}");
                }

                // The Download return codes are not checked here; success is judged only by the
                // file existence test that follows.
                IAutoUpdateFileDownloader fileDownloader = AutoUpdateFileDownloader.CreateInstance();

                fileDownloader.Download(UpdateServerUri, SIGN_FILE_NAME, Path.Combine(folder, SIGN_FILE_NAME));
                fileDownloader.Download(UpdateServerUri, CERT_FILE_NAME, Path.Combine(folder, CERT_FILE_NAME));
            }

            // Both sources need the signature and certificate beside the ini; if either is absent,
            // verification returns false without running the verifier.
            if (!WorkFile.Exists(Path.Combine(folder, SIGN_FILE_NAME)) ||
                !WorkFile.Exists(Path.Combine(folder, CERT_FILE_NAME)))
            {
                Log.Error($"cannot verify {INI_FILE_NAME}, reason: missing required signature file(s)");

                return false;
            }

            // For folder C:\cfg the arguments become: /root "C:\cfg" /file update.ini /sig
            // sign.txt /crt pubcert.crt. Only the root is quoted, because the three file names are
            // fixed constants.
            string args = new StringBuilder()
                .AppendFormat("/root \"{0}\"", folder)
                .AppendFormat(" /file {0}", INI_FILE_NAME)
                .AppendFormat(" /sig {0}", SIGN_FILE_NAME)
                .AppendFormat(" /crt {0}", CERT_FILE_NAME)
                .ToString();

            // InvokeVerifier runs an external verifier process and returns true only if it exits
            // within one minute with code 0.
            return SignatureHandler.InvokeVerifier(args);
        }

        /// <summary>
        /// The method to load ini.
        /// </summary>
        /// <returns>
        /// True if succeeded, otherwise false.
        /// </returns>
        public virtual bool Load()
        {
            // The previous parse result is discarded at the start, even when this load then fails.
            UpdateIni = new LocalUpdateIni();

            string[] sections = this.IniReadSections();

            // An unreadable file and a file with no sections both return false.
            if (sections == null || !sections.Any())
            {
                Log.Warn($"{INI_FILE_NAME} is either empty or cannot be read");

                return false;
            }

            List<LocalUpdateIniChannelSection> channelSectionList = new List<LocalUpdateIniChannelSection>();

            // Sections are handled in file order, and names are compared ignoring case. Any name
            // other than general or prerequisites is read as a channel named by that section.
            foreach (string sectionName in sections)
            {
                if (sectionName.Equals(SECTION_NAME_GENERAL, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateIni.GeneralSection = ReadGeneralSection();

                    // In backend mode the loop stops at the general section, so only sections that
                    // come earlier are kept. For the order [beta, general, stable], beta is parsed
                    // and stable is skipped.
                    if (UpdateIni.GeneralSection.RestBackend && !KeepReadingWhenRestBackendEnabled)
                    {
                        Log.Info($"backend enabled, skip parsing the other sections in {INI_FILE_NAME}");

                        break;
                    }
                }
                else if (sectionName.Equals(SECTION_NAME_PREREQUISITES, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateIni.PrerequisitesSection = ReadPrerequisitesSection();
                }
                else
                {
                    // It's a channel section
                    LocalUpdateIniChannelSection section = ReadChannelSection(sectionName);

                    // A channel whose entries all fail to parse comes back null and is left out of
                    // the list.
                    if (section != null)
                    {
                        channelSectionList.Add(section);
                    }
                }
            }

            // Assigned even after the early break, so ChannelSections is never null past this
            // point, though it may be empty.
            UpdateIni.ChannelSections = channelSectionList.ToArray();

            Log.Verbose($"loaded {INI_FILE_NAME}{Environment.NewLine}{UpdateIni}");

            // UpdateServerUri is empty when there is no general section, no server value, or a
            // type outside the three handled ones. This check therefore also ensures that
            // GeneralSection is non-null for the reads below.
            if (string.IsNullOrEmpty(UpdateServerUri))
            {
                Log.Warn($"loading {INI_FILE_NAME} failed, reason: missing update server uri");

                return false;
            }

            // In backend mode channel sections are optional, but channel_category must be set.
            if (UpdateIni.GeneralSection.RestBackend && !KeepReadingWhenRestBackendEnabled)
            {
                // if the rest backend is enabled, channel section may not exist
                if (string.IsNullOrEmpty(UpdateIni.GeneralSection.ChannelCategory))
                {
                    Log.Warn($"loading {INI_FILE_NAME} failed, reason: missing channel set");

                    return false;
                }
            }
            else
            {
                // Outside backend mode, at least one channel must be present, a default must be
                // set, and a section named by the default (ignoring case) must exist. The empty
                // check comes before ContainsChannel, which would throw on an empty name.
                return UpdateIni.ChannelSections?.Any() == true &&
                    !string.IsNullOrEmpty(DefaultChannel) &&
                    ContainsChannel(DefaultChannel);
            }

            // Only backend mode with a channel category reaches this line.
            return true;
        }

        /// <summary>
        /// Gets the update server URI.
        /// </summary>
        /// <value>
        /// The update server URI.
        /// </value>
        public string UpdateServerUri => RetrieveUpdateServerUri(UpdateIni?.GeneralSection);

        /// <summary>
        /// Retrieves the update server URI.
        /// </summary>
        /// <param name="section">The general section.</param>
        /// <returns>The retrieved update server uri.</returns>
        protected string RetrieveUpdateServerUri(LocalUpdateIniGeneralSection section)
        {
            if (section == null || string.IsNullOrEmpty(section.Server))
            {
                return string.Empty;
            }

            string serverUri = string.Empty;

            // Any TypeObject other than the three handled values leaves the result empty.
            switch (section.TypeObject)
            {
                case EUpdateServerType.Lfs:
                    // For a file share, every forward slash becomes a backslash, so
                    // "//host/share/dir" yields "\\host\share\dir".
                    serverUri = section.Server.Replace('/', '\\');
                    break;
                case EUpdateServerType.Https:
                    serverUri = "https://" + section.Server.Trim(new char[] { '/', '\\' }).Replace('\\', '/');
                    break;
                case EUpdateServerType.Http:
                    serverUri = "http://" + section.Server.Trim(new char[] { '/', '\\' }).Replace('\\', '/');
                    break;
            }

            return serverUri;
        }

        /// <summary>
        /// Gets the default channel set by user in Control Panels.
        /// </summary>
        /// <value>
        /// The default channel.
        /// </value>
        public string DefaultChannel => UpdateIni?.GeneralSection?.Default;

        /// <summary>
        /// Gets a value indicating whether [backend enabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [backend enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool BackendEnabled => UpdateIni?.GeneralSection?.RestBackend == true;

        /// <summary>
        /// Gets the channel set.
        /// </summary>
        /// <value>
        /// The channel set.
        /// </value>
        public string ChannelSet => UpdateIni?.GeneralSection?.ChannelCategory;

        /// <summary>
        /// Reads the channel section.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <returns>The channel section.</returns>
        private LocalUpdateIniChannelSection ReadChannelSection(string section)
        {
            // Every key in the section is treated as a product id, and its value holds the
            // product's fields.
            string[] keys = IniReadKeys(section);

            if (keys == null || !keys.Any())
            {
                Log.Warn($"ignored empty channel section '{section}'");

                return null;
            }

            List<LocalUpdateIniProduct> productList = new List<LocalUpdateIniProduct>();

            foreach (string key in keys)
            {
                string value = IniReadValue(section, key);

                LocalUpdateIniProduct prod = ParseProductKeyValue(key, value, out string error);

                // The duplicate check compares ProductId ignoring case, so with "App" followed by
                // "app" only the first entry is kept and the second is logged.
                if (prod != null)
                {
                    // avoid duplication
                    if (productList.FirstOrDefault(s => s.ProductId.Equals(prod.ProductId, StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        productList.Add(prod);
                    }
                    else
                    {
                        Log.Warn($"ignored '{key}' in section '{section}', reason: duplicated entry");
                    }
                }
                else
                {
                    Log.Warn($"ignored '{key}' in section '{section}', reason: {error}");
                }
            }

            // When every entry is rejected, the channel is dropped. If that channel was the
            // default, Load then fails its ContainsChannel check.
            if (!productList.Any())
            {
                Log.Warn($"ignored empty channel section '{section}'");

                return null;
            }

            return new LocalUpdateIniChannelSection()
            {
                SectionName = section,
                Products = productList.ToArray()
            };
        }

        /// <summary>
        /// Parses the product key value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <param name="error">The error message.</param>
        /// <returns>The product.</returns>
        private LocalUpdateIniProduct ParseProductKeyValue(string key, string value, out string error)
        {
            // Error stays empty when parsing succeeds, and it always holds a reason when null is
            // returned.
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                error = "empty key/value pair";

                return null;
            }

            // Keys starting with -- or // count as commented-out entries and are rejected with
            // their own reason.
            if (key.StartsWith("--", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                error = "commented out key/value pair";

                return null;
            }

            string[] items = value.Split(new char[] { ';' });

            int count = items.Length;

            LocalUpdateIniProduct product = new LocalUpdateIniProduct()
            {
                ProductId = key
            };

            int index = 0;

            // Split always returns at least one element, so items[0] exists. It may still be empty
            // after trimming, as with ";app.exe", and Validate judges that case.
            product.BaseDownloadUrl = items[index++].Trim();                                        // mandatory field present
            product.ExecutableName = index < count ? items[index++].Trim() : string.Empty;
            product.RolloutVersion = index < count ? items[index++].Trim() : string.Empty;
            product.ProductGuid1 = index < count ? items[index++].Trim() : string.Empty;
            product.ProductGuid2 = index < count ? items[index++].Trim() : string.Empty;
            // This flag is true only when the field is exactly "rollback", ignoring case. Any
            // other text still uses up the position and gives false.
            product.EnableRollback = "rollback".Equals(index < count ? items[index++].Trim() : string.Empty, StringComparison.OrdinalIgnoreCase);
            product.InstallerType = index < count ? items[index++].Trim() : string.Empty;
            product.CommandLineParameters = index < count ? items[index++].Trim() : string.Empty;
            product.Bitness = index < count ? items[index++].Trim() : string.Empty;
            product.Checksum = index < count ? items[index++].Trim() : string.Empty;
            // The eleventh field is read without advancing the index, and any fields after it are
            // ignored.
            product.UnattendedInstall = "unattended".Equals(index < count ? items[index].Trim() : string.Empty, StringComparison.OrdinalIgnoreCase);

            // Validate supplies its own error text, which ReadChannelSection then logs.
            if (!product.Validate(out error))
            {
                return null;
            }

            return product;
        }

        /// <summary>
        /// Parses the prerequisite key value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <param name="error">The error.</param>
        /// <returns>The prerequisite.</returns>
        private LocalUpdateIniPrerequisite ParsePrerequisiteKeyValue(string key, string value, out string error)
        {
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                error = "empty key/value pair";

                return null;
            }

            if (key.StartsWith("--", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                error = "commented out key/value pair";

                return null;
            }

            string[] items = value.Split(new char[] { ';' });

            int count = items.Length;

            LocalUpdateIniPrerequisite prerequisite = new LocalUpdateIniPrerequisite()
            {
                PrerequisiteId = key
            };

            int index = 0;

            // The fields are, in order: base URL, executable name, installer type, command-line
            // parameters and checksum. Anything after the fifth field is ignored.
            prerequisite.BaseDownloadUrl = items[index++].Trim();                                   // mandatory field present
            prerequisite.ExecutableName = index < count ? items[index++].Trim() : string.Empty;
            prerequisite.InstallerType = index < count ? items[index++].Trim() : string.Empty;
            prerequisite.CommandLineParameters = index < count ? items[index++].Trim() : string.Empty;
            prerequisite.Checksum = index < count ? items[index].Trim() : string.Empty;

            // URL, executable, installer type and checksum are all required; only the parameters
            // may be empty.
            if (string.IsNullOrEmpty(prerequisite.BaseDownloadUrl))
            {
                error = "missing base download uri";

                return null;
            }

            if (string.IsNullOrEmpty(prerequisite.ExecutableName))
            {
                error = "missing executable name";

                return null;
            }

            if (string.IsNullOrEmpty(prerequisite.InstallerType))
            {
                error = "missing install type";

                return null;
            }

            // The installer type is matched to EInstallerType by name, ignoring case. A value that
            // parses to Unknown is rejected just like an unrecognised one.
            if (!Enum.TryParse(prerequisite.InstallerType, true, out EInstallerType type) || type == EInstallerType.Unknown)
            {
                error = "not supported installer type '" + prerequisite.InstallerType + "'";

                return null;
            }

            // The parsed enum is stored beside the raw text so that later code can pick an
            // installer without parsing again.
            prerequisite.InstallerTypeObject = type;

            if (string.IsNullOrEmpty(prerequisite.Checksum))
            {
                error = "missing checksum";

                return null;
            }

            return prerequisite;
        }

        /// <summary>
        /// Reads the general section.
        /// </summary>
        /// <returns>The general section</returns>
        protected LocalUpdateIniGeneralSection ReadGeneralSection()
        {
            // This reads fixed keys straight from the file and does not depend on Load, which lets
            // GetUpdateServerUri use it on its own. RestBackend is true only when ToBoolean
            // reports success and yields true.
            return new LocalUpdateIniGeneralSection()
            {
                Server = IniReadValue(SECTION_NAME_GENERAL, SECTION_KEY_SERVER),
                Type = IniReadValue(SECTION_NAME_GENERAL, SECTION_KEY_TYPE),
                Default = IniReadValue(SECTION_NAME_GENERAL, SECTION_KEY_DEFAULT),
                RestBackend = IniReadValue(SECTION_NAME_GENERAL, SECTION_KEY_BACKEND).ToBoolean(out bool result) && result,
                ChannelCategory = IniReadValue(SECTION_NAME_GENERAL, SECTION_KEY_CHANNEL_SET)
            };
        }

        /// <summary>
        /// Reads the prerequisites section.
        /// </summary>
        /// <returns>The prerequisites section.</returns>
        private LocalUpdateIniPrerequisitesSection ReadPrerequisitesSection()
        {
            // This follows the channel parser's pattern but has no duplicate check, so
            // GetPrerequisite returns the first entry with a matching id.
            string[] keys = IniReadKeys(SECTION_NAME_PREREQUISITES);

            if (keys == null || !keys.Any())
            {
                Log.Warn($"ignored empty '{SECTION_NAME_PREREQUISITES}' section");

                return null;
            }

            List<LocalUpdateIniPrerequisite> prerequisiteList = new List<LocalUpdateIniPrerequisite>();

            foreach (string key in keys)
            {
                string value = IniReadValue(SECTION_NAME_PREREQUISITES, key);

                LocalUpdateIniPrerequisite prerequisite = ParsePrerequisiteKeyValue(key, value, out string error);

                if (prerequisite != null)
                {
                    prerequisiteList.Add(prerequisite);
                }
                else
                {
                    Log.Warn($"ignored '{key}' in section '{SECTION_NAME_PREREQUISITES}', reason: {error}");
                }
            }

            if (!prerequisiteList.Any())
            {
                Log.Warn($"ignored empty '{SECTION_NAME_PREREQUISITES}' section");

                return null;
            }

            return new LocalUpdateIniPrerequisitesSection()
            {
                SectionName = SECTION_NAME_PREREQUISITES,
                Prerequisites = prerequisiteList.ToArray()
            };
        }

        /// <summary>
        /// Gets the product in channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="productId">The product id.</param>
        /// <returns>The product.</returns>
        public LocalUpdateIniProduct GetProductInChannel(string channel, string productId)
        {
            // An empty string is rejected with ArgumentNullException just as null is.
            if (string.IsNullOrEmpty(channel))
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (string.IsNullOrEmpty(productId))
            {
                throw new ArgumentNullException(nameof(productId));
            }

            // Finds the channel section by name, then the product by id, both ignoring case. It
            // returns null if nothing is loaded, the channel is absent or the product is absent.
            return UpdateIni?.ChannelSections?.FirstOrDefault(s => s.SectionName.Equals(channel, StringComparison.OrdinalIgnoreCase))?.Products?.FirstOrDefault(s => s.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets the products in channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <returns>the products.</returns>
        public LocalUpdateIniProduct[] GetProductsInChannel(string channel)
        {
            if (string.IsNullOrEmpty(channel))
            {
                throw new ArgumentNullException(nameof(channel));
            }

            // Returns the section's own Products array, or null if the channel is not found.
            return UpdateIni?.ChannelSections?.FirstOrDefault(s => s.SectionName.Equals(channel, StringComparison.OrdinalIgnoreCase))?.Products;
        }

        /// <summary>
        /// Gets the prerequisite.
        /// </summary>
        /// <param name="prerequisiteId">The prerequisite id.</param>
        /// <returns>The prerequisite.</returns>
        public LocalUpdateIniPrerequisite GetPrerequisite(string prerequisiteId)
        {
            if (string.IsNullOrEmpty(prerequisiteId))
            {
                throw new ArgumentNullException(nameof(prerequisiteId));
            }

            // Returns null when no prerequisites section was loaded. ReadPrerequisitesSection only
            // builds a section with at least one entry.
            return UpdateIni?.PrerequisitesSection?.Prerequisites.FirstOrDefault(s => s.PrerequisiteId.Equals(prerequisiteId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Determines if the specified channel exists.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <returns>True if channel exists, otherwise false.</returns>
        public bool ContainsChannel(string channel)
        {
            if (string.IsNullOrEmpty(channel))
            {
                throw new ArgumentNullException(nameof(channel));
            }

            return UpdateIni?.ChannelSections?.FirstOrDefault(s => s.SectionName.Equals(channel, StringComparison.OrdinalIgnoreCase)) != null;
        }

        /// <summary>
        /// Backs up the last known good update.ini.
        /// </summary>
        public void Backup()
        {
            // Backup needs a prior successful Load. Any failure in this block, including a missing
            // UpdateIni, is logged and not rethrown, so the caller gets no signal.
            try
            {
                // GetUpdateServerUri reads these two settings back when the local ini is missing.
                WOptionsSettings.LastKnownGoodServerPath = UpdateIni.GeneralSection.Server;
                WOptionsSettings.LastKnownGoodServerType = UpdateIni.GeneralSection.Type;

                string backupFullPath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Configs), INI_BACKUP_FILE_NAME);

                Log.Debug($"backup {INI_FILE_NAME} to '{backupFullPath}'");

                // Overwrites any earlier backup of the current ini file.
                WorkFile.Copy(IniFilePath, backupFullPath, true);
            }
            catch (Exception exception)
            {
                Log.PublishException(ExceptionType.Errors, exception, string.Empty);
            }
        }

        /// <summary>
        /// Ensures that update.ini is up-to-date.
        /// </summary>
        /// <param name="useControlCenterConfigs">if set to <c>true</c> use control center configs.</param>
        /// <returns>True if update.ini is up-to-date or no update needed, otherwise false</returns>
        public bool EnsureUpToDate(bool useControlCenterConfigs)
        {
            // In centrally controlled mode, the central copy replaces the local file when the
            // local one is missing or its MD5 differs. The result is whatever Load returns.
            if (useControlCenterConfigs)
            {
                // copy central config version to the target if different
                string centrallyControlledConfigIniPath = Path.Combine(
                    WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.CentralizedConfigs),
                    INI_FILE_NAME);

                if (!WorkFile.Exists(centrallyControlledConfigIniPath))
                {
                    Log.Error($"abort, reason: required to use CC configs but missing {centrallyControlledConfigIniPath}");

                    return false;
                }

                // Checksums are uppercase hex MD5 strings and are compared ignoring case.
                if (!WorkFile.Exists(IniFilePath) || !SignatureHandler.GetChecksum(centrallyControlledConfigIniPath).Equals(SignatureHandler.GetChecksum(IniFilePath), StringComparison.OrdinalIgnoreCase))
                {
                    WorkFile.Copy(centrallyControlledConfigIniPath, IniFilePath, true);
                }

                return Load();
            }

            // The current file must load first, because the server to download from is taken from
            // it.
            if (!Load())
            {
                Log.Error($"abort, reason: cannot load {IniFilePath}");

                return false;
            }

            string downloadedIniPath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdaterDownloads), INI_FILE_NAME);

            // The result code is only used in the log message; success is judged by whether the
            // file exists.
            int downloadResult = AutoUpdateFileDownloader.CreateInstance().Download(UpdateServerUri, INI_FILE_NAME, downloadedIniPath);

            if (!WorkFile.Exists(downloadedIniPath))
            {
                Log.Error($"abort, reason: download failed, error code: {downloadResult}");

                return false;
            }

            // A downloaded file identical to the current one returns true without reloading, since
            // the current file was already loaded above.
            if (!SignatureHandler.GetChecksum(downloadedIniPath).Equals(SignatureHandler.GetChecksum(IniFilePath), StringComparison.OrdinalIgnoreCase))
            {
                // VerifySignature(false) checks update.ini in the same downloads folder this
                // download just wrote to, and it fetches the signature and certificate there
                // first.
                if (!VerifySignature(false))
                {
                    Log.Error($"abort, reason: signature of downloaded {INI_FILE_NAME} cannot be verified");

                    return false;
                }

                // The local file is replaced only after verification passes.
                WorkFile.Copy(downloadedIniPath, IniFilePath, true);

                // If the new file fails to load, the method returns false after the local file has
                // already been overwritten.
                return Load();
            }

            return true;
        }

        /// <summary>
        /// Gets the update server URI.
        /// </summary>
        /// <param name="useControlCenterConfigs">if set to <c>true</c> use control center configs.</param>
        /// <returns>The update server url.</returns>
        public string GetUpdateServerUri(bool useControlCenterConfigs)
        {
            // The base reader works on IniFilePath, so the path is switched for this read and
            // restored before returning.
            string origFile = IniFilePath;

            if (useControlCenterConfigs)
            {
                // The central copy is read in place and is not copied over the local file.
                IniFilePath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.CentralizedConfigs), INI_FILE_NAME);
            }
            else if (!WorkFile.Exists(IniFilePath))
            {
                // use last known good server
                string lkgServerPath = WOptionsSettings.LastKnownGoodServerPath;
                // When the local file is missing, the last known good values saved by Backup are
                // used. If both are set, a minimal general section is written to the local path
                // and stays there after this call.
                string lkgServerType = WOptionsSettings.LastKnownGoodServerType;

                // If either setting is empty, nothing is written, and the read below runs against
                // a missing file.
                if (!string.IsNullOrEmpty(lkgServerPath) && !string.IsNullOrEmpty(lkgServerType))
                {
                    WorkFile.WriteAllText(IniFilePath, new StringBuilder()
                        .AppendLine("[general]")
                        .AppendLine("server=" + lkgServerPath)
                        .AppendLine("type=" + lkgServerType).ToString());
                }
            }

            Log.Debug($"retrieve update server uri from {IniFilePath}");

            // Only the general section is read, so UpdateIni is left untouched.
            string serverUrl = RetrieveUpdateServerUri(ReadGeneralSection());

            // restore
            IniFilePath = origFile;

            Log.Debug($"update server uri: {serverUrl}");

            return serverUrl;
        }

        /// <summary>
        /// Gets the function of create instance.
        /// </summary>
        public static Func<IAutoUpdateIni> CreateInstance { get; set; } = () =>
        {
            // The static delegate can be replaced, which changes what every later CreateInstance
            // call returns. The default points IniFilePath at update.ini in the configs folder.
            return new AutoUpdateIni()
            {
                IniFilePath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Configs), INI_FILE_NAME)
            };
        };
    }
}
