/*
 * Drives the extension through Host over a temporary folder. Each test writes plain files into
 * _folder, builds a Host that exposes them as storage objects, then opens menus, clicks items,
 * sends object changes or calls the signer. RunAndWait returns the change log lines the test
 * compares against. A file named after a document plus a suffix and ".sig" is treated as that
 * document's signature. xUnit creates a new instance for each test, so every test gets its own
 * folder, which Dispose removes.
 */
using Ascon.Pilot.SDK;
using CryptoProvider.CryptoAPI.StorageFileSigner.Dialogs;
using PilotHost;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CryptoProvider.CryptoAPI.Tests
{
    /// <summary>
    /// The jobs as the host runs them: the extension composed by the host stand-in over a
    /// temporary storage folder.
    /// </summary>
    public class HostTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary subdirectory for this test instance only.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("storage").FullName;

        public void Dispose()
        {
            // Recursive delete, so signatures created during the test go too.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void MenuOffersItemsBySelectionAndAccess()
        {
            var a = Write("a.txt", "A");
            var b = Write("b.txt", "B");
            var signature = Write("a.txt_x.sig", "S");
            var host = new Host(_folder);

            // With two files selected only signing is offered.
            Assert.Equal(new[] { "sign Sign True" }, Items(host, a, b));
            // A single document also gets a verify item because a.txt_x.sig lies beside it.
            // Selecting the signature itself gives the singular header.
            Assert.Equal(new[] { "sign Sign True", "verify_signatures Verify signatures True" }, Items(host, a));
            Assert.Equal(new[] { "verify_signatures Verify signature True" }, Items(host, signature));

            // Five entries or more: the items go after the first five.
            var builder = new MenuBuilder("1", "2", "3", "4", "5", "6");
            host.Menus.Single().Build(builder, host.Select(new[] { a }));
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "sign", "verify_signatures", "6" }, builder.Items.Select(x => x.Name));

            // Without the Agreement flag the sign item is still listed but disabled.
            host.Storage.Access = AccessLevel.Create | AccessLevel.Delete;
            Assert.Equal(new[] { "sign Sign False" }, Items(host, a, b));
        }

        [Fact]
        public async Task SigningTwoFilesLeavesAVerifiedSignatureBesideEach()
        {
            using var certificate = new TestCertificate("Ann Lee").AddTo(StoreName.My, StoreName.Root);
            var files = new[] { Write("a.txt", "A"), Write("b.txt", "B") };
            var host = new Host(_folder);
            // Only letters and whitespace of the current person's name are kept, matching the
            // expected signature names below.
            var person = new string(host.Storage.GetCurrentPerson().ActualName.Where(x => char.IsLetter(x) || char.IsWhiteSpace(x)).ToArray());

            // Signing both files must log exactly one added signature object per file, in
            // selection order.
            var changes = host.RunAndWait(() => host.Click("sign", files));

            Assert.Equal(new[] { $"added: a.txt_{person}.sig", $"added: b.txt_{person}.sig" }, changes);
            foreach (var file in files)
            {
                var signatureObject = host.Storage.Objects.Single(x => x.DisplayName == $"{Path.GetFileName(file)}_{person}.sig");
                var signatureFile = signatureObject.Files.Single();
                var record = signatureFile.Requests.Single();
                // The stamp in the file name is the record's id; the record's sign is the file's id.
                Assert.Equal($"{Path.GetFileName(file)}{record.Id}.sig", signatureFile.Name);
                Assert.Equal(signatureFile.Id.ToString(), record.Signs.Single());
                // The key OID and CAdES level are stored in the signature record when signing.
                Assert.Equal("1.2.840.113549.1.1.1", record.PublicKeyOid);
                Assert.Equal(CadesType.CadesB, record.CadesType);

                // The signature is read back from the file written beside the document and checked
                // as an imported signature.
                var result = await host.Signer.ReadImportedSignatureAsync(File.OpenRead(file), File.ReadAllBytes($"{file}_{person}.sig"));
                Assert.True(result.IsSignatureValid, result.ErrorMessage);
                Assert.Equal("Ann Lee", result.First.Owner);
            }
        }

        [Fact]
        public void CleanUpRemovesTheSignaturesOfRecycledAndChangedFiles()
        {
            var a = Write("a.txt", "A");
            var b = Write("b.txt", "B");
            var c = Write("c.txt", "C");
            // One signature per document, each matched to it by name.
            foreach (var name in new[] { "a.txt_x.sig", "b.txt_x.sig", "c.txt_x.sig" })
            {
                Write(name, "S");
            }
            var host = new Host(_folder);

            // Recycling a document removes its signature and logs nothing else.
            Assert.Equal(new[] { "removed: a.txt_x.sig" }, host.RunAndWait(() => host.Recycle(a)));
            // New content logs the change first, then removes the now stale signature.
            Assert.Equal(new[] { "changed: b.txt", "removed: b.txt_x.sig" }, host.RunAndWait(() => host.ReplaceContent(b, "B2")));

            // The new name "c" still matches "c.txt_x.sig", so only the unchanged content keeps it.
            var old = Find(host, c);
            var renamed = old.Clone();
            renamed.Attributes["$Title"] = "c";
            var withoutContent = old.Clone();
            withoutContent.Files.Clear();
            // Neither the rename nor the change from an empty file list back to the original file
            // removes anything, so the log is empty.
            Assert.Empty(host.RunAndWait(() =>
            {
                host.SendChange(old, renamed);
                host.SendChange(withoutContent, old);
            }));

            // Signatures the user may not delete stay.
            host.Storage.Access = AccessLevel.Create | AccessLevel.Agreement;
            // Without Delete access the recycled document's signature stays, and the log stays
            // empty.
            Assert.Empty(host.RunAndWait(() => host.Recycle(c)));
        }

        [Fact]
        public async Task VerificationRowsSplitSignersAndReadPemAndStoredSignatures()
        {
            using var ann = new TestCertificate("Ann Lee").AddTo(StoreName.My, StoreName.Root);
            using var bob = new TestCertificate("Bob Stone").AddTo(StoreName.Root);
            var document = Write("doc.txt", "The document.");
            var content = File.ReadAllBytes(document);
            // A detached message over the document bytes. The second signer's certificate is only
            // in Root, not in My.
            var cms = new SignedCms(new ContentInfo(content), detached: true);
            cms.ComputeSignature(new CmsSigner(ann.Certificate) { IncludeOption = X509IncludeOption.EndCertOnly });
            cms.ComputeSignature(new CmsSigner(bob.Certificate) { IncludeOption = X509IncludeOption.EndCertOnly });
            // Base64 wrapped with line feeds alone, as Unix tools write it.
            var twoSigners = Write("doc.txt_two.sig", Convert.ToBase64String(cms.Encode(), Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n"));
            // Dropping signer index 1 leaves only the first signer for the PEM file.
            cms.RemoveSignature(1);
            var pem = Write("doc.txt_pem.sig", new string(PemEncoding.Write("CMS", cms.Encode())));
            var host = new Host(_folder);
            // Signing through the menu adds a stored signature object with a signature request.
            host.RunAndWait(() => host.Click("sign", new[] { document }));

            var signed = Find(host, document);
            // The stored signature is the only "doc.txt_" object whose file carries a request.
            var stored = host.Storage.Objects.Single(x => x.DisplayName.StartsWith("doc.txt_") && x.Files.Single().Requests.Any());
            // A signature object with no file gives no row.
            var noFile = new DataObject(signed.ParentId, ObjectType.File, "doc.txt_none.sig");
            // Four signature objects: the two-signer file, the object with no file, the PEM file
            // and the stored signature.
            var viewModel = new SignatureVerificationViewModel(signed, new IDataObject[] { Find(host, twoSigners), noFile, Find(host, pem), stored }, host.Storage, host.Signer);

            // Two rows from the two-signer file plus one each from the PEM and stored signatures:
            // 2 + 1 + 1 = 4.
            Assert.Equal(4, viewModel.SignaturesCount);
            // The rows from files are imported; the stored signature's row is not and comes last.
            Assert.Equal(new[] { true, true, true, false }, viewModel.VerifiedSignatures.Select(x => x.IsImportedSignature));
            // Each row is verified as VerifySignaturesAsync does it.
            foreach (var row in viewModel.VerifiedSignatures)
            {
                // Each row opens its own stream over the document.
                var signedContent = host.Storage.OpenRead(signed.Files.Single());
                row.ProcessedSignatureData = row.IsImportedSignature
                    ? await host.Signer.ReadImportedSignatureAsync(signedContent, row.SignatureBase64ByteArray)
                    : await host.Signer.ReadSignatureAsync(signed, signedContent, row.SignatureActualFilesSnapshot, row.SignatureActualFilesSnapshot.Files.First().SignatureRequests.First());
                Assert.True(row.IsSignatureValid, row.ErrorMessage);
            }
            // Owners follow the order of the signature objects and, within the two-signer file,
            // the order of its signers.
            Assert.Equal(new[] { "Ann Lee", "Bob Stone", "Ann Lee", "Ann Lee" }, viewModel.VerifiedSignatures.Select(x => x.ProcessedSignatureData.First.Owner));
        }

        [Fact]
        public async Task BatchSignatureGoesOnTheGivenRequestAndReadsBack()
        {
            using var certificate = new TestCertificate("Ann Lee").AddTo(StoreName.My, StoreName.Root);
            var plan = Write("plan.pdf", "PDF");
            var host = new Host(_folder);
            var document = Find(host, plan);
            var requestId = Guid.NewGuid();
            // Adds a signature request with a known id at position one and applies it, so the file
            // carries it before signing.
            host.Modifier.Edit(document).SetSignatures(x => true).Add(requestId).WithPositionId(1);
            host.Modifier.Apply();
            var pdf = document.Files.Single();

            // The batch overload writes through the modifier, so nothing is stored until the next
            // Apply.
            await host.Signer.SignAsync(host.Modifier, document.Id, pdf, host.Storage.OpenRead(pdf), certificate, pdf.SignatureRequests.Single());
            host.Modifier.Apply();

            // Fetching the object again picks up the signature file added by Apply.
            document = host.Storage.GetObject(document.Id);
            var signatureFile = document.Files.Single(x => x != pdf);
            var request = pdf.Requests.Single(x => x.Id == requestId);
            // "plan.pdf" has eight characters, so Substring(8, 36) takes the 36 characters that
            // follow it, which must be followed only by ".sig".
            Assert.Equal($"plan.pdf{signatureFile.Name.Substring(8, 36)}.sig", signatureFile.Name);
            // The request's single sign holds the new signature file's id.
            Assert.Equal(signatureFile.Id.ToString(), request.Signs.Single());
            var result = await host.Signer.ReadSignatureAsync(document, host.Storage.OpenRead(pdf), document, request);
            Assert.True(result.IsSignatureValid, result.ErrorMessage);

            // A sign that names no file of the snapshot cannot be read.
            await Assert.ThrowsAsync<FileNotFoundException>(() => host.Signer.ReadSignatureAsync(document, host.Storage.OpenRead(pdf), document, new SignatureRequest()));
        }

        private string Write(string name, string text)
        {
            // Returns the full path so tests can pass it to Host and read the file back.
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static DataObject Find(Host host, string path)
        {
            // The cast to DataObject gives tests Clone, Files and Attributes for building changes.
            return (DataObject)host.Storage.GetStorageObjects(new[] { path }).Single().DataObject;
        }

        private static string[] Items(Host host, params string[] paths)
        {
            // Each menu item becomes "name header enabled" for plain string comparison.
            return host.ShowMenu(paths).Select(x => $"{x.Name} {x.Header} {x.IsEnabled}").ToArray();
        }
    }
}
