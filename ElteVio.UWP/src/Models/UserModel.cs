/*
 * Stores the details of the person preparing the report, the test person's name and a logo image
 * path, all under a Guid Id. PdfCreator prints the contact fields in the prepared-by block and
 * TestPerson in the tested block. It also loads ImagePath as the logo. The constructors work as in
 * CustomerModel: one without arguments for JSON, one that creates a new Guid and one that keeps a
 * given Id.
 */
using System;

namespace ElteVio.UWP.Models
{
    public sealed class UserModel
    {
        public Guid Id { get; set; }
        public string Company { get; set; }
        public string ContactPerson { get; set; }
        public string Address { get; set; }
        public string ZipCode { get; set; }
        public string Place { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string TestPerson { get; set; }
        /// <summary>
        /// This path is passed to iTextSharp's Image.GetInstance, and a null or empty value leaves
        /// the logo out.
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>Used by JsonHelper when the stored list is read back.</summary>
        public UserModel() { }

        public UserModel(string company, string contactPerson, string address, string zipCode, string place, string phone, string email, string testPerson, string imagePath)
        {
            // A fresh Guid for each new user.
            Id = Guid.NewGuid();
            Company = company;
            ContactPerson = contactPerson;
            Address = address;
            ZipCode = zipCode;
            Place = place;
            Phone = phone;
            Email = email;
            TestPerson = testPerson;
            ImagePath = imagePath;
        }

        public UserModel(Guid id, string company, string contactPerson, string address, string zipCode, string place, string phone, string email, string testPerson, string imagePath)
        {
            Id = id;
            Company = company;
            ContactPerson = contactPerson;
            Address = address;
            ZipCode = zipCode;
            Place = place;
            Phone = phone;
            Email = email;
            TestPerson = testPerson;
            ImagePath = imagePath;
        }

        /// <summary>
        /// Gives the same "ContactPerson - Company" text as CustomerModel.
        /// </summary>
        public sealed override string ToString()
        {
            return $"{ContactPerson} - {Company}";
        }
    }
}
