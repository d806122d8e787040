/*
 * Stores one customer's contact details under a Guid Id, and PdfCreator prints them in the
 * report's customer block. The parameterless constructor is for JSON reading. The eight-argument
 * constructor creates a fresh Guid, and the nine-argument one keeps an Id that the caller
 * supplies.
 */
using System;

namespace ElteVio.UWP.Models
{
    public sealed class CustomerModel
    {
        public Guid Id { get; set; }
        public string Company { get; set; }
        public string ContactPerson { get; set; }
        public string Address { get; set; }
        public string ZipCode { get; set; }
        public string Place { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string CustomerNo { get; set; }

        /// <summary>Used by JsonHelper when the stored list is read back.</summary>
        public CustomerModel() { }

        public CustomerModel(string company, string contactPerson, string address, string zipCode, string place, string phone, string email, string customerNo)
        {
            // Each call creates a new Guid, so two customers with identical fields still differ by
            // Id.
            Id = Guid.NewGuid();
            Company = company;
            ContactPerson = contactPerson;
            Address = address;
            ZipCode = zipCode;
            Place = place;
            Phone = phone;
            Email = email;
            CustomerNo = customerNo;
        }

        /// <summary>
        /// Keeps the caller's Id instead of creating a new one.
        /// </summary>
        public CustomerModel(Guid id, string company, string contactPerson, string address, string zipCode, string place, string phone, string email, string customerNo)
        {
            Id = id;
            Company = company;
            ContactPerson = contactPerson;
            Address = address;
            ZipCode = zipCode;
            Place = place;
            Phone = phone;
            Email = email;
            CustomerNo = customerNo;
        }

        /// <summary>
        /// A null ContactPerson with company X gives " - X".
        /// </summary>
        public sealed override string ToString()
        {
            return $"{ContactPerson} - {Company}";
        }
    }
}
