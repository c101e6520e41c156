/*
 * Builds navigation bars from Menus.xml in the application root, reading the file again on each
 * render. Render finds the current page's lower-case file name and query string. It then writes
 * either the top-level bar, where the entry owning the current page is marked active, or the
 * sub-menu bar of the group that contains the current page.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;


namespace PellaLor.Enterprise.Administration.Controls
{
    public class Menus : WebControl
    {
        /// <summary>
        /// False writes the top-level bar; true writes the sub-menu bar.
        /// </summary>
        private bool _subMenus = false;

        public Menus() { }

        public bool SubMenus
        {
            set { this._subMenus = value; }
            get { return this._subMenus; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Example: "/admin/Stats.aspx?Id=2" gives pageName "stats.aspx" and queryString
            // "id=2"; a path ending in "/" gives an empty name, which is replaced by default.aspx.
            string pageName = System.Web.HttpContext.Current.Request.Url.AbsolutePath;
            pageName = pageName.Substring(pageName.LastIndexOf("/")+1).ToLower();
            string queryString = System.Web.HttpContext.Current.Request.Url.Query.ToLower();
            if (queryString.StartsWith("?")) { queryString=queryString.Remove(0,1); }
            if ("" == pageName) { pageName = "default.aspx"; }

            if (this.SubMenus)
            {
                this.RenderSubMenus(ref pageName, ref queryString, ref writer);
            }
            else
            {
                this.RenderMenus(ref pageName, ref queryString, ref writer);
            }
        }

        /// <summary>
        /// Quotes a string for XPath, using single quotes, else double quotes, else concat; a'b"c
        /// becomes concat('a',"'",'b"c').
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value.IndexOf('\'') < 0) { return "'" + value + "'"; }
            if (value.IndexOf('"') < 0) { return "\"" + value + "\""; }
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        private void RenderMenus(ref string pagename, ref string querystring, ref HtmlTextWriter writer)
        {
            writer.Write("<div id=\"MN\" class=\"mnu\">");
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(System.Web.HttpContext.Current.Server.MapPath(ResolveUrl("~/Menus.xml")));
            // The attribute match is case-sensitive against the lower-cased page name, so only
            // lower-case Link values can match; on a match the code climbs from SubMenu to its
            // Menu.
            XmlNode node = xDoc.DocumentElement.SelectSingleNode("Menu/SubMenus/SubMenu[@Link=" + XPathLiteral(pagename) + "]");
            if (node != null)
            {
                node = node.ParentNode.ParentNode;
            }
            // When no sub-menu matches, the page itself is compared as a top-level link.
            string NodePathName = (node != null) ? node.Attributes.GetNamedItem("Link").InnerText.ToLower() : pagename;
            XmlNodeList list = xDoc.DocumentElement.ChildNodes;

            // Every child of the root needs Link and Text attributes; Params is optional.
            foreach (XmlNode item in list)
            {
                writer.Write("<span");
                if (item.Attributes.GetNamedItem("Link").InnerText.ToLower() == NodePathName)
                {
                    // Active only when the link matches and either the entry has no Params and the
                    // request has no query, or its Params equals the lower-cased query.
                    if ((item.Attributes.GetNamedItem("Params") == null && querystring == "") || (item.Attributes.GetNamedItem("Params") != null && item.Attributes.GetNamedItem("Params").InnerText.ToLower() == querystring))
                    {
                        writer.Write(" class=\"active\"");
                    }
                }
                writer.Write("><nobr><a href=\"");
                writer.Write(item.Attributes.GetNamedItem("Link").InnerText);
                if (item.Attributes.GetNamedItem("Params") != null && item.Attributes.GetNamedItem("Params").InnerText != "")
                {
                    writer.Write("?" + item.Attributes.GetNamedItem("Params").InnerText);
                }
                writer.Write("\">");
                writer.Write(item.Attributes.GetNamedItem("Text").InnerText);
                writer.Write("</a></nobr></span>");
            }
            writer.Write("</div>");
        }


        private void RenderSubMenus(ref string pagename, ref string querystring, ref HtmlTextWriter writer)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(System.Web.HttpContext.Current.Server.MapPath(ResolveUrl("~/Menus.xml")));
            XmlNode node = xDoc.DocumentElement.SelectSingleNode("Menu/SubMenus/SubMenu[@Link=" + XPathLiteral(pagename) + "]");
            if (node != null)
            {
                // The parent is the SubMenus element, so the bar lists the current page and its
                // siblings.
                node = node.ParentNode;
                XmlNodeList list = node.ChildNodes;

                writer.Write("<div><div id=\"pTm\" class=\"mnu\">");
                foreach (XmlNode item in list)
                {
                    writer.Write("<span");
                    if (item.Attributes.GetNamedItem("Link").InnerText.ToLower() == pagename)
                    {
                        if ((item.Attributes.GetNamedItem("Params") == null && querystring == "") || (item.Attributes.GetNamedItem("Params") != null && item.Attributes.GetNamedItem("Params").InnerText.ToLower() == querystring))
                        {
                            writer.Write(" class=\"active\"");
                        }
                    }
                    writer.Write("><nobr><a href=\"");
                    writer.Write(item.Attributes.GetNamedItem("Link").InnerText);
                    if (item.Attributes.GetNamedItem("Params") != null && item.Attributes.GetNamedItem("Params").InnerText != "")
                    {
                        writer.Write("?" + item.Attributes.GetNamedItem("Params").InnerText);
                    }
                    writer.Write("\">");
                    writer.Write(item.Attributes.GetNamedItem("Text").InnerText);
                    writer.Write("</a></nobr></span>");
                }
                writer.Write("</div></div>");
            }
        }
    }
}
