namespace DORVOTRO.Software.Launcher;

public static class LicenseTrustConfiguration
{
    /// <summary>
    /// Hex SHA-256 of the PEM text itself (the bytes the constant below decodes to, final newline
    /// included), the same form as LicenseTrustRecord.Fingerprint. It must change together with
    /// the key below, or pinning fails.
    /// </summary>
    public const string PinnedPublicKeyFingerprint =
        "dd7501229624011970f3a6225ab3a642611c21f8d023a1f039b4ee79b658276f";

    /// <summary>
    /// The PEM text, Base64-encoded once more so it fits in one constant. Decode it before parsing
    /// as PEM.
    /// </summary>
    public const string PinnedPublicKeyPemBase64 =
        "LS0tLS1CRUdJTiBQVUJMSUMgS0VZLS0tLS0KTUlJQm9qQU5CZ2txaGtpRzl3MEJBUUVGQUFPQ0FZOEFNSUlCaWdLQ0FZRUFxV1ZiMUNtUFpGREpUZFFETDBrbgoyaXhJdHNLbTQzZUo0R3Y3eDk5ejR6Uk9NNFMxRjhQN3dWblFYa09Zdnp0NGI3RzVPRnBoZlRmTUpIR0l0Y21TCnRKYS82SkF3aVIwMUlxUWlMTlpkYkpBOEJoSzhZU0dqMUJnZ2pCcHo3b3ZscW1HTWNuTDdsWXc3T1hvUTFMSHQKNStKM05tVGhmeksrbnoxZitIRkFrUGh2RFBWZTFqeGdOUDVXUkNRV1pkcEJNSXNZN1pDSFRFNGJWbU5qRC9ROQozT1crdUtJZUpHY1RrWTNRMWk4RGh0WUg2d1pSNTFncmNCcnVqK1A5TG1VbEhQdk9QRGtuTUZxcnZuQ28vbHdnCkhXRGxDK3dBU1EyYlEyTytKTEVaaEdnWisxRzF6VGNLWHFzNk9ucmdERXEvT3BjVnpGRStwM1V4c1hSQmMzeUYKMnFGZVlxcVNDWDZTNzJYWkVCTWw4MEZGN1NaT1BIVWpWSC9oSG5SeHlrOWlRdFVkWGFBKzlab21RK3NzSTJSTwpwcCtlWUZoTjR2RzlkcDNJK0xOY05QQTY5eUUzb2d1Yk9oTnRHVWxEdXJWVU9yeG5ZUG5nUTA4UUtPNkt2QklVCkNST01LdXJVVGQxQkJBUnZiaEQ1Sy91TWJFYXlGS3F4eldwWnpEYUdnblk3QWdNQkFBRT0KLS0tLS1FTkQgUFVCTElDIEtFWS0tLS0tCg==";
}
