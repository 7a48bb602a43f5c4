<?xml version="1.0" encoding="utf-8"?>
<!-- Shoutbox page: <cache>\shouts\NAME.xml written by CMetaBrowser.GenerateXmlFile (EPageType.ptShoutbox).
     A shout's avatar is a full path (or the bare name generic.png in low bandwidth mode, meaning $cache/avatars). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"
              doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" doctype-system="http://www.w3.org/TR/html4/loose.dtd"/>

  <!-- An image the writer gives either as a full path or as a bare file name in $cache/FOLDER. -->
  <xsl:template name="imgsrc">
    <xsl:param name="path"/>
    <xsl:param name="folder"/>
    <xsl:choose>
      <xsl:when test="contains($path, '/') or contains($path, '\')"><xsl:value-of select="$path"/></xsl:when>
      <xsl:otherwise>$cache/<xsl:value-of select="$folder"/>/<xsl:value-of select="$path"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/shouts">
    <html>
      <head>
        <title>Shoutbox of <xsl:value-of select="@shoutbox-of"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <h1>Shoutbox of <a href="$cache/user/{@shoutbox-of}.xml"><xsl:value-of select="@shoutbox-of"/><xsl:text> </xsl:text></a></h1>
        <xsl:if test="not(shout)"><p>No shouts.</p></xsl:if>
        <xsl:if test="shout">
          <table>
            <xsl:for-each select="shout">
              <tr>
                <td>
                  <img width="32" alt="">
                    <xsl:attribute name="src">
                      <xsl:call-template name="imgsrc">
                        <xsl:with-param name="path" select="avatar"/>
                        <xsl:with-param name="folder" select="'avatars'"/>
                      </xsl:call-template>
                    </xsl:attribute>
                  </img>
                </td>
                <td>
                  <a href="$cache/user/{author}.xml"><xsl:value-of select="author"/><xsl:text> </xsl:text></a>
                  <span class="small"><xsl:text> </xsl:text><xsl:value-of select="date"/></span>
                  <br/>
                  <xsl:value-of select="body"/>
                </td>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
