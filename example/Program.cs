using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DMSHelper;

// Runs each job of DMSLibrary against a licensing service, such as the stand-in in stubs/:
// dotnet run --project example -- <service url> <username> <password> <client id:secret> <license id> <hardware text>
string url = args[0], username = args[1], licenseId = args[4];
var dms = new DMSLibrary(5000);

bool result = dms.GetAccessToken(url + "/token", username, args[2], args[3], out Dictionary<string, string> token);
Console.WriteLine($"GetAccessToken: {result}, {dms.AccessTokenResult}, {dms.AccessTokenContent}");
if (!result)
    return;

result = await dms.GetInstanceCodesAsync(url + "/instance_codes", licenseId, username, token["access_token"]);
Console.WriteLine($"GetInstanceCodesAsync: {result}, {dms.InstanceCodesResult}, {dms.InstanceCodesContent}");

string hardwareCode = MD5Handler.GetMD5Hash(args[5]);
string fileName = new FolderHelper(new Program()).LocalFileFullPath("license.json");
result = dms.GetLicenseFile(url + "/license_file", licenseId, hardwareCode, fileName);
Console.WriteLine($"GetLicenseFile: {result}, {dms.LicensesFileResult}, error {dms.LicensesFileError}");
if (File.Exists(fileName))
    Console.WriteLine($"{fileName}: '{Encoding.UTF8.GetString(FileHelper.LoadBytesFromBytesFile(fileName))}'");

result = await dms.PatchInstanceCodeAsync(url + "/instance_codes/" + licenseId, licenseId, hardwareCode, username);
Console.WriteLine($"PatchInstanceCodeAsync: {result}, {dms.PatchInstanceCodeResult}, {dms.PatchInstanceCodeContent}");
