/*
 * Declares keyed secure storage for credentials by profile id, OIDC refresh tokens, onboarding
 * cookies, current and next CA certificates per hostname, client certificates by distinguished
 * name, profiles and profile configurations. Default members make HasCredentials depend on
 * FetchCredentials, report no certificate PIN dialogue, and ignore SaveFromBlob unless an
 * implementation overrides them.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    void StoreCredentials(Credentials credentials, string profileId);
    Credentials FetchCredentials(string profileId);
    void RemoveCredentials(string profileId);

    string FetchOidcRefreshToken(string id);
    void StoreOidcRefreshToken(string id, string data);
    void RemoveOidcRefreshToken(string id);

    void StoreOnBoardingCookie(string key, string value);
    string FetchOnBoardingCookie(string key);

    void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
    string FetchCaCertificate(string hostname, bool useSystemStore);

    void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
    string FetchNextCaCertificate(string hostname);
    void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

    void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
    string FetchClientCertificate(string distinguishedName);
    void RemoveClientCertificate(string distinguishedName);

    bool HasCredentials(string profileId)
    {
        var credentials = FetchCredentials(profileId);
        // Stored but empty credentials count as absent: a null result or IsNullOrEmpty returning
        // true both give false.
        return credentials != null && !credentials.IsNullOrEmpty();
    }

    List<string> FetchProfileIds();
    void StoreProfile(string id, string data);
    string LoadProfile(string id);
    void RemoveProfile(string id);

    void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
    IEnumerable<(string, string)> GetAndDeleteProfileConfigurations();

    bool HasCertificatePinDialogue => false;

    event Action OnReload;
    void Wipe();
    void SaveFromBlob(string blob)
    {
    }
}
