<?xml version="1.0" encoding="utf-8"?>
<!-- Radio page: <cache>\radio\NAME.xml written by CMetaBrowser.GenerateXmlFile (EPageType.ptRadio).
     Each radio is a tag station (type tag, value the tag) or a playlist station
     (type playlist, value the playlist's title, playlistid). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"
              doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" doctype-system="http://www.w3.org/TR/html4/loose.dtd"/>

  <xsl:template match="/radios">
    <html>
      <head>
        <title>Radio stations of <xsl:value-of select="@of"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <h1>Radio stations of <a href="$cache/user/{@of}.xml"><xsl:value-of select="@of"/><xsl:text> </xsl:text></a></h1>

        <h2>Tag stations</h2>
        <xsl:if test="not(radio[type = 'tag'])"><p>None.</p></xsl:if>
        <xsl:if test="radio[type = 'tag']">
          <table>
            <xsl:for-each select="radio[type = 'tag']">
              <tr>
                <td><xsl:value-of select="value"/></td>
                <td class="small">lastfm://usertags/<xsl:value-of select="/radios/@of"/>/<xsl:value-of select="value"/></td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>

        <h2>Playlists</h2>
        <xsl:if test="not(radio[type = 'playlist'])"><p>None.</p></xsl:if>
        <xsl:if test="radio[type = 'playlist']">
          <table>
            <xsl:for-each select="radio[type = 'playlist']">
              <tr>
                <td><xsl:value-of select="value"/></td>
                <td class="small">lastfm://playlist/<xsl:value-of select="playlistid"/></td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
