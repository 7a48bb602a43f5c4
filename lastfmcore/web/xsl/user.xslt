<?xml version="1.0" encoding="utf-8"?>
<!-- User page: <cache>\user\NAME.xml written by CMetaBrowser.GenerateXmlFile (EPageType.ptUser).
     avatar is a file name in $cache/avatars; subscriber and staff are True or False. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"
              doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" doctype-system="http://www.w3.org/TR/html4/loose.dtd"/>

  <xsl:template name="yesno">
    <xsl:param name="value"/>
    <xsl:choose>
      <xsl:when test="$value = 'True'">yes</xsl:when>
      <xsl:when test="$value = 'False'">no</xsl:when>
      <xsl:otherwise><xsl:value-of select="$value"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/user">
    <html>
      <head>
        <title>User: <xsl:value-of select="name"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <table>
          <tr>
            <td><img src="$cache/avatars/{avatar}" width="64" alt=""/></td>
            <td>
              <h1><xsl:value-of select="name"/><xsl:text> </xsl:text></h1>
            </td>
          </tr>
        </table>

        <table>
          <tr><td>Real name:</td><td><xsl:value-of select="realname"/></td></tr>
          <tr><td>Age:</td><td><xsl:value-of select="age"/></td></tr>
          <tr><td>Gender:</td><td><xsl:value-of select="gender"/></td></tr>
          <tr><td>Country:</td><td><xsl:value-of select="country"/></td></tr>
          <tr><td>Plays:</td><td><xsl:value-of select="playcount"/></td></tr>
          <tr><td>Subscriber:</td><td><xsl:call-template name="yesno"><xsl:with-param name="value" select="subscriber"/></xsl:call-template></td></tr>
          <tr><td>Staff:</td><td><xsl:call-template name="yesno"><xsl:with-param name="value" select="staff"/></xsl:call-template></td></tr>
          <tr><td>Tasteometer:</td><td><xsl:value-of select="tasteometer"/></td></tr>
          <tr><td>Updated:</td><td><xsl:value-of select="updated"/></td></tr>
        </table>

        <h2>Pages</h2>
        <ul>
          <li><a href="$cache/charts/{name}.xml">Charts</a></li>
          <li><a href="$cache/friends/{name}.xml">Friends</a></li>
          <li><a href="$cache/neighbours/{name}.xml">Neighbours</a></li>
          <li><a href="$cache/radio/{name}.xml">Radio stations</a></li>
          <li><a href="$cache/shouts/{name}.xml">Shoutbox</a></li>
          <li><a href="$cache/eventlists/{name}.xml">Events</a></li>
        </ul>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
