/*
 * Tests reference_lss's ParameterValidator on parameter JSON from the Stubs ServiceProvider, which
 * base64-encodes values, computes their digest and signs it with a certificate it made itself.
 * Each case takes a correct login or sign set, changes one thing, and gives the serialized JSON to
 * a new validator. Key rules are checked per clientflow, timestamps in both Unix-seconds and
 * date-string form, and digest and signature separately.
 */
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using reference_lss;
using Stubs;
using Xunit;

public class ParameterValidatorTests
{
    /// <summary>
    /// One service provider, and so one key and certificate, is shared by every test in the class.
    /// </summary>
    private static readonly ServiceProvider Sp = new ServiceProvider("Test SP");

    private static ParameterValidator Validator(JObject parameters)
    {
        // The validator parses JSON text, so what it checks is the serialized form of the object.
        return new ParameterValidator(parameters.ToString());
    }

    private static JObject Sign()
    {
        return Sp.Sign(ServiceProvider.UnixNow(), Encoding.UTF8.GetBytes("Jeg skylder dig 100 kr"), "text", null);
    }

    [Fact]
    public void CorrectlySignedLoginAndSignSetsPassAllChecks()
    {
        var login = Validator(Sp.Login(ServiceProvider.UnixNow()));
        Assert.True(login.HasMandatoryLoginParameters());
        Assert.True(login.HasOnlyLegalLoginParameters());
        Assert.True(login.IsTimeStampValid());
        Assert.True(login.ValidateDigest());
        Assert.True(login.ValidateSignature());

        var sign = Validator(Sign());
        Assert.True(sign.HasMandatorySignParameters());
        Assert.True(sign.HasOnlyLegalSignParameters());
        Assert.True(sign.IsTimeStampValid());
        Assert.True(sign.ValidateDigest());
        Assert.True(sign.ValidateSignature());
    }

    [Fact]
    public void KeyRulesCatchMissingAndIllegalKeysAndTheWrongClientflow()
    {
        var missing = Sp.Login(ServiceProvider.UnixNow());
        missing.Remove("sp_cert");
        // Without sp_cert the set fails the mandatory rules of both flows.
        Assert.False(Validator(missing).HasMandatoryLoginParameters());
        Assert.False(Validator(missing).HasMandatorySignParameters());

        var illegal = Sp.Login(ServiceProvider.UnixNow());
        // The digest is not recomputed here; only the key rule is tested, and signtext is not
        // allowed in a login set.
        illegal["signtext"] = "SGVq";
        Assert.False(Validator(illegal).HasOnlyLegalLoginParameters());

        // Sign keys are illegal in a login set and login keys are illegal in a sign set.
        Assert.False(Validator(Sign()).HasOnlyLegalLoginParameters());
        Assert.False(Validator(Sp.Login(ServiceProvider.UnixNow())).HasOnlyLegalSignParameters());
    }

    [Fact]
    public void TimestampsOlderThanThreeMinutesAreRejectedInBothForms()
    {
        // 181 seconds old is rejected and 170 accepted; the 10 seconds below 180 leave room for
        // the time the test itself takes.
        Assert.False(Validator(Sp.Login(ServiceProvider.UnixNow() - 181)).IsTimeStampValid());
        Assert.True(Validator(Sp.Login(ServiceProvider.UnixNow() - 170)).IsTimeStampValid());

        // Builds the other timestamp form: base64 of local time with its offset, in yyyy-MM-dd
        // HH:mm:sszzz format, shifted by the given minutes.
        Func<int, string> iso = minutes => Convert.ToBase64String(Encoding.UTF8.GetBytes(
            DateTimeOffset.Now.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture)));
        Assert.False(ParameterValidator.ValidateTimestamp(iso(-4)));
        Assert.True(ParameterValidator.ValidateTimestamp(iso(-2)));
    }

    [Fact]
    public void DigestCatchesAChangedValueAndSignatureCatchesAnotherKey()
    {
        var changed = Sp.Login(ServiceProvider.UnixNow());
        // The value is changed after sealing, so the stored params_digest no longer matches the
        // parameters.
        changed["requestissuer"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("Other SP"));
        Assert.False(Validator(changed).ValidateDigest());

        // Seal replaces only params_digest and digest_signature, so the digest is computed again
        // and matches, but the signature comes from another key while sp_cert still holds the
        // first provider's certificate.
        var otherKey = Validator(new ServiceProvider("Other SP").Seal(Sp.Login(ServiceProvider.UnixNow())));
        Assert.True(otherKey.ValidateDigest());
        Assert.False(otherKey.ValidateSignature());
    }
}
