<?xml version="1.0" encoding="utf-8"?>
<!-- Event page: <cache>\events\ID.xml written by CMetaBrowser.GenerateXmlFile (EPageType.ptEvent).
     artistavatar is a full path (in <cache>\artist). -->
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

  <!-- status: 0 attending, 1 maybe, 2 not attending (the values CMetaBrowser.ChangeEventAttandance sends);
       -1 where the web service gives none (artist events). -->
  <xsl:template name="status">
    <xsl:param name="value"/>
    <xsl:choose>
      <xsl:when test="$value = '0'">attending</xsl:when>
      <xsl:when test="$value = '1'">maybe attending</xsl:when>
      <xsl:when test="$value = '2'">not attending</xsl:when>
      <xsl:otherwise>not known</xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- The three commands; the text after the second colon is what ChangeEventAttandance takes. -->
  <xsl:template name="commands">
    <xsl:param name="id"/>
    <a href="#*Attend:{$id}:I will attend">I will attend</a> |
    <a href="#*Attend:{$id}:Maybe I will attend">Maybe I will attend</a> |
    <a href="#*Attend:{$id}:I won't attend">I won't attend</a>
  </xsl:template>

  <xsl:template match="venue">
    <xsl:value-of select="name"/><br/>
    <xsl:if test="street != ''"><xsl:value-of select="street"/><br/></xsl:if>
    <xsl:value-of select="city"/>
    <xsl:if test="city != '' and country != ''">, </xsl:if>
    <xsl:value-of select="country"/>
    <xsl:if test="coordinate != ''"><br/><span class="small">Coordinates: <xsl:value-of select="coordinate"/></span></xsl:if>
  </xsl:template>

  <xsl:template match="/event">
    <html>
      <head>
        <title>Event: <xsl:value-of select="title"/></title>
        <link rel="stylesheet" type="text/css" href="$webdir/css/lastfm.css"/>
      </head>
      <body>
        <table>
          <tr>
            <td>
              <img width="64" alt="">
                <xsl:attribute name="src">
                  <xsl:call-template name="imgsrc">
                    <xsl:with-param name="path" select="artistavatar"/>
                    <xsl:with-param name="folder" select="'artist'"/>
                  </xsl:call-template>
                </xsl:attribute>
              </img>
            </td>
            <td>
              <h1><xsl:value-of select="title"/><xsl:text> </xsl:text></h1>
              <span class="status"><xsl:value-of select="day"/><xsl:text> </xsl:text><xsl:value-of select="month"/></span>
            </td>
          </tr>
        </table>

        <h2>Venue</h2>
        <p><xsl:apply-templates select="venue"/></p>

        <h2>Attendance</h2>
        <p>
          <xsl:value-of select="attendance"/> attending<br/>
          Attendance status: <span class="status"><xsl:call-template name="status"><xsl:with-param name="value" select="status"/></xsl:call-template></span><br/>
          <xsl:call-template name="commands"><xsl:with-param name="id" select="@id"/></xsl:call-template>
        </p>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
