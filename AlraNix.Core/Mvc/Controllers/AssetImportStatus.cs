/*
 * Holds one import status entry: a display name, a count, a color and an English name, each kept
 * in a private field behind a plain get and set property.
 */
#region Using directives

using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;

using AlraNix.Domain.ViewModels;
using DataTable = System.Data.DataTable;

#endregion

namespace AlraNix.Mvc.Controllers
{
    #region struct AssetImportStatus

    public struct AssetImportStatus
    {
        private string _Name;
        private int _Count;
        private string _Color;
        private string _EnName;

        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                this._Name = value;
            }
        }
        public int Count
        {
            get
            {
                return this._Count;
            }
            set
            {
                this._Count = value;
            }
        }
        public string Color
        {
            get
            {
                return this._Color;
            }
            set
            {
                this._Color = value;
            }
        }
        public string EnName
        {
            get
            {
                return this._EnName;
            }
            set
            {
                this._EnName = value;
            }
        }

        /// <summary>
        /// Sets all four values, while a default instance has null strings and a count of 0. As a
        /// struct it is copied on each assignment and on each read from a list, so setting a
        /// property on such a copy leaves the original unchanged.
        /// </summary>
        public AssetImportStatus(string name, int count, string color, string enName)
        {
            this._Name = name;
            this._Count = count;
            this._Color = color;
            this._EnName = enName;
        }
    }
    #endregion
}
