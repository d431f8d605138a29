/*
 * Fetches a player's saved character builds, crafted weapon designs and policy sets from a web API
 * with authenticated GET requests, and turns the JSON into DTO lists. Each Fetch...From method
 * checks the token, calls GetJson, expects one named array in the response and runs every element
 * through its Parse method, keeping only the elements that do not come back null. Failures are not
 * thrown to the caller: GetJson catches exceptions and returns a message, and that message ends up
 * in the result's Error field. The parameterless overloads take the base address and key from
 * ImportConfig and the profile from GameProfile.Detect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BLCharacterImport
{
    public static class ApiClient
    {
        /// <summary>
        /// Returned both when the configuration reports no key and when a Fetch...From method
        /// receives a blank token.
        /// </summary>
        private const string NoKeyMessage = "No mod key set. Paste it in Mod Configuration Menu -> BannerlordDB.";

        /// <summary>
        /// Returns NoKeyMessage without making a request when ImportConfig reports no key.
        /// Otherwise it delegates with the stored base address, the stored token and the detected
        /// game profile.
        /// </summary>
        public static BuildListResult FetchBuilds()
        {
            if (!ImportConfig.IsConfigured)
                return new BuildListResult { Error = NoKeyMessage };

            return FetchBuildsFrom(ImportConfig.ApiBase, ImportConfig.Token, GameProfile.Detect());
        }

        /// <summary>
        /// The profile is URL-escaped into the query string. For example, a "builds" array of three
        /// objects, one of which has neither a creation block nor a plan, yields two builds and no
        /// Error.
        /// </summary>
        public static BuildListResult FetchBuildsFrom(string apiBase, string token, string profile)
        {
            BuildListResult result = new BuildListResult();
            // A whitespace-only token counts as missing, so no request is sent.
            if (string.IsNullOrWhiteSpace(token))
            {
                result.Error = NoKeyMessage;
                return result;
            }

            JObject root = GetJson(apiBase, token,
                "/api/mod/character/builds?profile=" + Uri.EscapeDataString(profile), out string error);
            // A null from GetJson always comes with error set, so Error is never left empty on
            // this path.
            if (root == null)
            {
                result.Error = error;
                return result;
            }

            // A missing "builds" key or a non-array value becomes null here and is reported as an
            // error. An empty array gives an empty list with no error.
            JArray builds = root["builds"] as JArray;
            if (builds == null)
            {
                result.Error = "Unexpected API response.";
                return result;
            }

            foreach (JToken entry in builds)
            {
                // Elements that are not JSON objects turn into null, ParseBuild returns null for
                // them, and they are silently dropped.
                CharacterBuildDto build = ParseBuild(entry as JObject);
                if (build != null) result.Builds.Add(build);
            }
            return result;
        }

        public static SavedWeaponListResult FetchCraftWeapons()
        {
            if (!ImportConfig.IsConfigured)
                return new SavedWeaponListResult { Error = NoKeyMessage };

            return FetchCraftWeaponsFrom(ImportConfig.ApiBase, ImportConfig.Token, GameProfile.Detect());
        }

        /// <summary>
        /// Follows the same sequence as FetchBuildsFrom, but reads the "weapons" array and uses
        /// ParseWeapon, which drops entries that have no template id.
        /// </summary>
        public static SavedWeaponListResult FetchCraftWeaponsFrom(string apiBase, string token, string profile)
        {
            SavedWeaponListResult result = new SavedWeaponListResult();
            if (string.IsNullOrWhiteSpace(token))
            {
                result.Error = NoKeyMessage;
                return result;
            }

            JObject root = GetJson(apiBase, token,
                "/api/mod/craft/weapons?profile=" + Uri.EscapeDataString(profile), out string error);
            if (root == null)
            {
                result.Error = error;
                return result;
            }

            JArray weapons = root["weapons"] as JArray;
            if (weapons == null)
            {
                result.Error = "Unexpected API response.";
                return result;
            }

            foreach (JToken entry in weapons)
            {
                SavedWeaponDto weapon = ParseWeapon(entry as JObject);
                if (weapon != null) result.Weapons.Add(weapon);
            }
            return result;
        }

        /// <summary>
        /// Follows the same sequence for the "sets" array. This method has no overload that reads
        /// ImportConfig, so callers must supply the base address, token and profile.
        /// </summary>
        public static PolicySetListResult FetchPolicySetsFrom(string apiBase, string token, string profile)
        {
            PolicySetListResult result = new PolicySetListResult();
            if (string.IsNullOrWhiteSpace(token))
            {
                result.Error = NoKeyMessage;
                return result;
            }

            JObject root = GetJson(apiBase, token,
                "/api/mod/policy/sets?profile=" + Uri.EscapeDataString(profile), out string error);
            if (root == null)
            {
                result.Error = error;
                return result;
            }

            JArray sets = root["sets"] as JArray;
            if (sets == null)
            {
                result.Error = "Unexpected API response.";
                return result;
            }

            foreach (JToken entry in sets)
            {
                PolicySetDto set = ParsePolicySet(entry as JObject);
                if (set != null) result.Sets.Add(set);
            }
            return result;
        }

        /// <summary>
        /// Sends the request and parses the body as a single JSON object. It returns null and sets
        /// error on any failure, and leaves error null on success. The base address is joined
        /// directly to a path that begins with "/".
        /// </summary>
        private static JObject GetJson(string apiBase, string token, string pathAndQuery, out string error)
        {
            error = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(apiBase + pathAndQuery);
                request.Method = "GET";
                request.Accept = "application/json";
                request.Headers["Authorization"] = "Bearer " + token;
                // Each limit is 8000 ms, one for getting the response and one for reading the
                // stream, so a stalled server fails within seconds instead of hanging.
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;

                string body;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                // If the body is not a JSON object, for example a top-level array or an HTML page,
                // Parse throws and the general catch turns that into "Import failed".
                return JObject.Parse(body);
            }
            catch (WebException ex)
            {
                string status = "";
                // HttpWebRequest raises WebException for non-success statuses with Response set.
                // The status code is appended to the message, and a 401 also gets a hint to create
                // a new key.
                if (ex.Response is HttpWebResponse response)
                {
                    status = " (HTTP " + ((int)response.StatusCode) + ")";
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        status += " - key revoked or invalid; create a new key on the website and paste it in MCM.";
                }
                // Disposes the error response, if one exists, so the underlying connection is
                // released.
                ex.Response?.Dispose();
                error = "Could not connect to BannerlordDB" + status + ": " + ex.Message;
            }
            catch (Exception ex)
            {
                // Also covers malformed addresses and JSON parse errors, reporting only the
                // exception message.
                error = "Import failed: " + ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Returns null only for a null item, so a set with no payload or no "policies" array is
        /// still kept with an empty list. Id defaults to 0 and Name to "(unnamed)". Policies are
        /// trimmed and blank ones skipped, so ["  a ", "", null] becomes ["a"].
        /// </summary>
        private static PolicySetDto ParsePolicySet(JObject item)
        {
            if (item == null) return null;

            JObject payload = item["payload"] as JObject;
            PolicySetDto set = new PolicySetDto
            {
                Id = ((int?)item["id"]).GetValueOrDefault(),
                Name = (string)item["name"] ?? "(unnamed)",
                Profile = (string)item["profile"] ?? ""
            };

            JArray policies = payload?["policies"] as JArray;
            if (policies != null)
            {
                foreach (JToken entry in policies)
                {
                    string policy = (string)entry;
                    if (!string.IsNullOrWhiteSpace(policy)) set.Policies.Add(policy.Trim());
                }
            }
            return set;
        }

        /// <summary>
        /// Reads the optional creation block (culture, age and origin choices) and then lets
        /// ParsePlan and ParseCareer fill in the rest of the DTO. StartingAge stays null when "age"
        /// is missing.
        /// </summary>
        private static CharacterBuildDto ParseBuild(JObject item)
        {
            if (item == null) return null;

            JObject payload = item["payload"] as JObject;
            JObject creation = payload?["creation"] as JObject;
            CharacterBuildDto build = new CharacterBuildDto
            {
                Id = ((int?)item["id"]).GetValueOrDefault(),
                Name = (string)item["name"] ?? "(unnamed)",
                Profile = (string)item["profile"] ?? "",
                HasCreation = creation != null,
                Culture = (string)creation?["culture"],
                StartingAge = (int?)creation?["age"]
            };

            JObject choices = creation?["choices"] as JObject;
            if (choices != null)
            {
                foreach (KeyValuePair<string, JToken> choice in choices)
                {
                    string value = (string)choice.Value;
                    // Choices whose value is null or an empty string are skipped. A repeated key
                    // overwrites the earlier value.
                    if (!string.IsNullOrEmpty(value)) build.OriginChoices[choice.Key] = value;
                }
            }

            ParsePlan(payload, build);
            ParseCareer(payload, build);
            // A build with no creation block and HasPlan false is discarded here, before its
            // summary is parsed.
            if (!build.HasCreation && !build.HasPlan) return null;

            build.Summary = ParseSummary(item["summary"] as JObject);
            return build;
        }

        /// <summary>
        /// Race is taken from the creation block even when there is no career, so it is set before
        /// the early return. The career id defaults to "", and null or empty choice ids are
        /// filtered out.
        /// </summary>
        private static void ParseCareer(JObject payload, CharacterBuildDto dto)
        {
            dto.Race = (string)(payload?["creation"] as JObject)?["race"];
            JObject career = payload?["career"] as JObject;
            if (career == null) return;

            CareerPlanDto plan = new CareerPlanDto { Id = (string)career["id"] ?? "" };
            JArray choices = career["choices"] as JArray;
            if (choices != null)
            {
                plan.Choices.AddRange(choices
                    .Select(choice => (string)choice)
                    .Where(id => !string.IsNullOrEmpty(id)));
            }
            dto.Career = plan;
        }

        /// <summary>
        /// A weapon is kept only when its payload has a non-empty "template_id". A missing payload
        /// also gives a null template id, so that item is dropped as well.
        /// </summary>
        private static SavedWeaponDto ParseWeapon(JObject item)
        {
            if (item == null) return null;

            JObject payload = item["payload"] as JObject;
            string templateId = (string)payload?["template_id"];
            if (string.IsNullOrEmpty(templateId)) return null;

            SavedWeaponDto weapon = new SavedWeaponDto
            {
                Id = ((int?)item["id"]).GetValueOrDefault(),
                Name = (string)item["name"] ?? "(unnamed)",
                TemplateId = templateId
            };

            // payload cannot be null here, because a non-empty templateId could only have been
            // read from it.
            JArray pieces = payload["pieces"] as JArray;
            if (pieces != null)
            {
                foreach (JObject piece in pieces.OfType<JObject>())
                {
                    string pieceType = (string)piece["piece_type"];
                    string pieceId = (string)piece["piece_id"];
                    // A piece is added only when both its type and its id are present. When
                    // "suwak" is missing or null it defaults to 50.
                    if (!string.IsNullOrEmpty(pieceType) && !string.IsNullOrEmpty(pieceId))
                    {
                        weapon.Pieces.Add(new SavedWeaponPieceDto
                        {
                            PieceType = pieceType,
                            PieceId = pieceId,
                            Suwak = ((int?)piece["suwak"]).GetValueOrDefault(50)
                        });
                    }
                }
            }
            return weapon;
        }

        /// <summary>
        /// Fills the plan part of the DTO; Level stays null when "level" is absent. Only integer
        /// attributes are kept, so {"vigor":3,"control":"2"} keeps vigor only. A skill is either an
        /// object {focus, level} or a bare integer; the integer is read as the level with focus 0,
        /// and values of any other type are ignored.
        /// </summary>
        private static void ParsePlan(JObject payload, CharacterBuildDto dto)
        {
            if (payload == null) return;

            dto.Level = (int?)payload["level"];

            JObject attributes = payload["attributes"] as JObject;
            if (attributes != null)
            {
                foreach (KeyValuePair<string, JToken> attribute in attributes)
                {
                    if (attribute.Value.Type == JTokenType.Integer)
                        dto.Attributes[attribute.Key] = (int)attribute.Value;
                }
            }

            JObject skills = payload["skills"] as JObject;
            if (skills != null)
            {
                foreach (KeyValuePair<string, JToken> skill in skills)
                {
                    if (skill.Value is JObject detail)
                    {
                        dto.Skills[skill.Key] = new PlanSkillDto
                        {
                            Focus = ((int?)detail["focus"]).GetValueOrDefault(),
                            Level = ((int?)detail["level"]).GetValueOrDefault()
                        };
                    }
                    else if (skill.Value.Type == JTokenType.Integer)
                    {
                        dto.Skills[skill.Key] = new PlanSkillDto { Level = (int)skill.Value };
                    }
                }
            }

            JArray perks = payload["perks"] as JArray;
            if (perks != null)
            {
                foreach (JToken entry in perks)
                {
                    string perk = (string)entry;
                    // Duplicate perk ids are kept. Only null or empty strings are dropped.
                    if (!string.IsNullOrEmpty(perk)) dto.Perks.Add(perk);
                }
            }
        }

        /// <summary>
        /// Returns null when no summary object is present. The focus numbers are read from a nested
        /// "focus" object, and if that object is missing the ?. chain gives 0 for all three.
        /// </summary>
        private static BuildSummaryDto ParseSummary(JObject summary)
        {
            if (summary == null) return null;

            BuildSummaryDto result = new BuildSummaryDto
            {
                CultureName = (string)summary["culture_name"] ?? "",
                AgeName = (string)summary["age_name"] ?? "",
                FocusTotal = ((int?)summary["focus"]?["total"]).GetValueOrDefault(),
                FocusSpent = ((int?)summary["focus"]?["spent"]).GetValueOrDefault(),
                FocusUnspent = ((int?)summary["focus"]?["unspent"]).GetValueOrDefault()
            };

            JArray origins = summary["origins"] as JArray;
            if (origins != null)
            {
                foreach (JToken entry in origins)
                {
                    string origin = (string)entry;
                    if (!string.IsNullOrEmpty(origin)) result.Origins.Add(origin);
                }
            }

            JArray skills = summary["skills"] as JArray;
            if (skills != null)
            {
                // Array entries that are not objects are skipped. A missing name becomes "", and
                // missing numbers become 0.
                foreach (JObject skill in skills.OfType<JObject>())
                {
                    result.Skills.Add(new SkillLineDto
                    {
                        Name = (string)skill["name"] ?? "",
                        Focus = ((int?)skill["focus"]).GetValueOrDefault(),
                        Level = ((int?)skill["level"]).GetValueOrDefault()
                    });
                }
            }
            return result;
        }
    }
}
